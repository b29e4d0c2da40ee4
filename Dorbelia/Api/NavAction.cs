/*
 * Action a page asks for on navigation: none or log out.
 */
namespace Dorbelia.Pages
{
    public enum NavAction
    {
        None, LogOut
    }
}
