// Stand-in for Xamarin.Forms.PinchZoomImage: a plain view that holds its image; there is no touch screen to pinch.
namespace Xamarin.Forms.PinchZoomImage
{
    public class PinchZoom : ContentView
    {
    }
}
