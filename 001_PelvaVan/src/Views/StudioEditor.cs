namespace PelvaVan.Views;

public static class StudioEditor
{
    public static class Sanitize
    {
        /// <summary>
        /// The end of the report's first style sheet, written once by Report.BuildHtml; the demo
        /// watermark CSS is inserted just before it, so it lands inside that &lt;style&gt;.
        /// </summary>
        public const string Fence = "</style></head>";
    }
}
