// Stand-in for the AnimatedImage.Avalonia library (no registry here serves it): the attached property
// ImageBehavior.AnimatedSource that plays an animated GIF (an avares:// or file URI) in an Image. The frames are
// decoded with SkiaSharp's codec (the package Avalonia draws with) and shown one after the other with their delays.
using System;
using System.Collections.Generic;
using System.IO;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using SkiaSharp;

namespace AnimatedImage.Avalonia
{
    public static class ImageBehavior
    {
        public static readonly AttachedProperty<object> AnimatedSourceProperty =
            AvaloniaProperty.RegisterAttached<Image, object>("AnimatedSource", typeof(ImageBehavior));

        private static readonly AttachedProperty<DispatcherTimer> TimerProperty =
            AvaloniaProperty.RegisterAttached<Image, DispatcherTimer>("AnimationTimer", typeof(ImageBehavior));

        static ImageBehavior()
        {
            AnimatedSourceProperty.Changed.AddClassHandler<Image>((image, e) => Play(image, e.NewValue));
        }

        public static object GetAnimatedSource(Image image) => image.GetValue(AnimatedSourceProperty);

        public static void SetAnimatedSource(Image image, object value) => image.SetValue(AnimatedSourceProperty, value);

        private static void Play(Image image, object source)
        {
            image.GetValue(TimerProperty)?.Stop();
            image.Source = null;
            if (source == null)
                return;

            Uri uri = source as Uri ?? new Uri(source.ToString());
            var frames = new List<(Bitmap bitmap, int delay)>();
            using (Stream stream = uri.Scheme == "avares" ? AssetLoader.Open(uri) : File.OpenRead(uri.LocalPath))
            using (SKCodec codec = SKCodec.Create(stream))
            {
                var info = new SKImageInfo(codec.Info.Width, codec.Info.Height, SKColorType.Bgra8888, SKAlphaType.Premul);
                using (var canvas = new SKBitmap(info))
                {
                    for (int i = 0; i < Math.Max(1, codec.FrameCount); i++)
                    {
                        // A frame that builds on the one before is decoded over it, any other on a clear canvas.
                        int required = codec.FrameCount > 0 ? codec.FrameInfo[i].RequiredFrame : -1;
                        if (required < 0)
                            canvas.Erase(SKColors.Transparent);
                        codec.GetPixels(info, canvas.GetPixels(), new SKCodecOptions(i, required));
                        int delay = codec.FrameCount > 0 ? codec.FrameInfo[i].Duration : 0;
                        frames.Add((new Bitmap(PixelFormat.Bgra8888, AlphaFormat.Premul, canvas.GetPixels(), new PixelSize(info.Width, info.Height), new Vector(96, 96), canvas.RowBytes), delay > 0 ? delay : 100));
                    }
                }
            }

            image.Source = frames[0].bitmap;
            if (frames.Count < 2)
                return;
            int current = 0;
            var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(frames[0].delay) };
            timer.Tick += (s, e) =>
            {
                current = (current + 1) % frames.Count;
                image.Source = frames[current].bitmap;
                timer.Interval = TimeSpan.FromMilliseconds(frames[current].delay);
            };
            image.SetValue(TimerProperty, timer);
            timer.Start();
        }
    }
}
