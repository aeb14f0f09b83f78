// Stand-in for Windows.Media.MediaProperties.IMediaEncodingProperties: one stream format.
namespace Windows.Media.MediaProperties
{
    public interface IMediaEncodingProperties
    {
    }
}
