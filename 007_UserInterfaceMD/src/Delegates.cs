/*
 * Declares the callback signature invoked with a URL once loading finishes.
 */
namespace UserInterface.MD
{
    public delegate void LoadFinished(string url);
}
