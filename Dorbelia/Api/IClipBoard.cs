/*
 * Puts text on, and reads text from, the device clipboard.
 */
namespace Dorbelia.IoC
{
    public interface IClipBoard
    {
        void PutTextToClipBoard(string text);
        string GetTextFromClipBoard();
    }
}
