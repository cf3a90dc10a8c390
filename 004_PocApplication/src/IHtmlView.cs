namespace PocApplication
{
    /// <summary>
    /// An interface to allow you to swap out between different browser implmentations.  Must be implemented by your
    /// view to get the HTML content loaded and to publish events to JavaScript after load etc.
    /// </summary>
    public interface IHtmlView
    {
        string HtmlFileName { set; }
        void PublishToJavaScript(string name, params string[] args);
    }
}
