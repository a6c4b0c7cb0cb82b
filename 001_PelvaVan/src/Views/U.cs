namespace PelvaVan.Views;

public static partial class U
{
    /// <summary>
    /// File name of the school image for an extension (".png", ".jpg", ".jpeg"): the logo name
    /// the report loader looks for in AppSettings.ImagesFolder.
    /// </summary>
    public static string Img(string ext) => "taluka_logo" + ext;
}
