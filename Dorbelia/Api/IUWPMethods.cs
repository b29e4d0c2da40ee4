/*
 * Windows methods: SHA1 of a string, close the app, open the store.
 */
namespace Dorbelia.IoC
{
    public interface IUWPMethods
    {
        string GenerateSHA1(string source);
        void closeApplication();
        System.Threading.Tasks.Task<bool> OpenStore();
    }
}
