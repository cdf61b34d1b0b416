/*
 * Lists image file formats by name, backed by int values from zero.
 */
namespace MassSpecGraph
{
    public enum ImageFileFormat : int
    {
        TIFF,  
        PNG,
        JPEG,
        GIF,
        BMP,
        WMP
    }
}
