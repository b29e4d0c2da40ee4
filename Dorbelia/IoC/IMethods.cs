/*
 * Declares a contract for two platform actions, one of which takes an alert title and message.
 */
namespace Dorbelia.IoC
{
    public interface IMethods
    {
        void openItuneStore();
        void ShowAlert(string title, string msg);
    }
}
