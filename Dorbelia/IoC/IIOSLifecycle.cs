/*
 * Declares a contract with one parameterless OnResume callback.
 */
namespace Dorbelia.IoC
{
    public interface IIOSLifecycle
    {
        void OnResume();
    }
}
