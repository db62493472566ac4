// Stand-in for the two alignment enums of the desktop's WPF libraries (PresentationCore, PresentationFramework),
// which Mono does not have; the Excel output of the reports names its cells' alignment with them.
namespace System.Windows
{
    public enum TextAlignment
    {
        Left = 0,
        Right = 1,
        Center = 2,
        Justify = 3,
    }

    public enum VerticalAlignment
    {
        Top = 0,
        Center = 1,
        Bottom = 2,
        Stretch = 3,
    }
}
