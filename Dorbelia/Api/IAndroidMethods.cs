/*
 * Android-only actions: open the app store page or close the app.
 */
namespace Dorbelia.IoC
{
    public interface IAndroidMethods
    {
        void OpenStore();
        void CloseApp();
    }
}
