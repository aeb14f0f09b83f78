namespace Dalriria.UI
{
    /// <summary>
    /// An image JSImage is to load, and whether it becomes the shown image once loaded.
    /// </summary>
    public class ImageParam
    {
        public KeyImage Image { get; }

        public bool SetImage { get; }

        public ImageParam(KeyImage image, bool setImage)
        {
            Image = image;
            SetImage = setImage;
        }
    }
}
