// Stand-in for Xam.Plugin.Media (Plugin.Media): the camera takes a blank placeholder photo and writes it to a file
// under FileSystem.AppDataDirectory.
using System;
using System.IO;
using System.Threading.Tasks;
using Plugin.Media.Abstractions;
using Xamarin.Essentials;

namespace Plugin.Media
{
    public static class CrossMedia
    {
        public static Camera Current { get; } = new Camera();
    }

    public class Camera
    {
        /// <summary>
        /// Fixed true in this stub; the plugin reports whether the device can take photos.
        /// </summary>
        public bool IsTakePhotoSupported => true;

        /// <summary>
        /// PhotoSize is ignored here, whereas the plugin scales the photo to it.
        /// </summary>
        public Task<MediaFile> TakePhotoAsync(StoreCameraMediaOptions options)
        {
            string folder = Path.Combine(FileSystem.AppDataDirectory, options.Directory ?? "");
            Directory.CreateDirectory(folder);
            string path = Path.Combine(folder, options.Name ?? Guid.NewGuid() + ".jpg");
            File.WriteAllBytes(path, Placeholder.Image);
            Console.WriteLine("(cámara) foto " + path);
            return Task.FromResult(new MediaFile(path, () => File.OpenRead(path)));
        }
    }
}

namespace Plugin.Media.Abstractions
{
    public enum PhotoSize { Small, Medium, Large, Full, Custom, MaxWidthHeight }

    public class StoreCameraMediaOptions
    {
        public PhotoSize PhotoSize { get; set; }
        public string Directory { get; set; }
        public string Name { get; set; }
    }

    public class MediaFile
    {
        readonly Func<Stream> streamGetter;

        public MediaFile(string path, Func<Stream> streamGetter)
        {
            Path = path;
            this.streamGetter = streamGetter;
        }

        public string Path { get; }

        public Stream GetStream() => streamGetter();
    }
}
