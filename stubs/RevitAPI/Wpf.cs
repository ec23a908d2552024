// Stand-in of the Revit 2022 API (Autodesk.Revit.*) for running the add-in without Revit.
// Mono has no WPF: these are the two WPF types the ribbon images need (PresentationCore's names).

namespace System.Windows.Media
{
    public abstract class ImageSource
    {
    }
}

namespace System.Windows.Media.Imaging
{
    public abstract class BitmapSource : ImageSource
    {
    }

    public class BitmapImage : BitmapSource
    {
        public BitmapImage(Uri uriSource)
        {
            UriSource = uriSource ?? throw new ArgumentNullException(nameof(uriSource));
        }

        public Uri UriSource { get; set; }
    }
}
