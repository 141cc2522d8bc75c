/*
 * Lists the content formats that the rich text editor's Load, Save and stream methods pass to
 * RichTextBoxHelper, with Rtf as their default.
 */
namespace QuadaRo.Windows
{
    public enum DataFormats
    {
        Bitmap,
        CommaSepartedValue,
        Dib,
        Dif,
        EnhancedMetafile,
        FileDrop,
        Html,
        Locale,
        MetafilePicture,
        OemText,
        Palette,
        PenData,
        Riff,
        Rtf,
        Serializable,
        StringFormat,
        SymbolicLink,
        Text,
        Tiff,
        UnicodeText,
        WaveAudio,
        Xaml,
        XamlPackage
    }
}
