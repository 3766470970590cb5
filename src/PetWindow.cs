/*
 * Shows a borderless, transparent, always-on-top window holding an animated figure cut from a
 * sprite sheet. The constructor reads frame rectangles from a JSON file beside the executable,
 * crops each one from a PNG sheet, and reduces each crop to its largest opaque region. A timer
 * picks the frame from elapsed wall-clock time, and Draw sizes every frame with one shared scale.
 * A left-button drag moves the window; a press that barely moves it calls the restore callback,
 * and otherwise the new position goes to the move callback.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

    internal sealed class PetWindow : Window {
        private readonly Canvas canvas = new Canvas();
        private readonly Image image = new Image();
        private readonly DispatcherTimer timer = new DispatcherTimer {
            Interval = TimeSpan.FromMilliseconds(22.5)
        };

        private readonly Action restore;
        private readonly Action<double, double> moved;
        private readonly List<BitmapSource> frames = new List<BitmapSource>();
        private readonly DateTime start = DateTime.UtcNow;
        private double scale;

        public PetWindow(string breed, Action restoreAction, Action<double, double> moveAction) {
            restore = restoreAction;
            moved = moveAction;
            Width = 88; Height = 112;
            WindowStyle = WindowStyle.None;
            AllowsTransparency = true;
            Background = Brushes.Transparent;
            ShowInTaskbar = false;
            ResizeMode = ResizeMode.NoResize;
            Topmost = true;
            Content = canvas;
            canvas.Children.Add(image);
            var serializer = new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = 1 << 20 };
            var data = serializer.Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "pet-frames.json")));
            var pet = (Dictionary<string, object>)data["groom-" + breed];
            var sheet = new BitmapImage();
            sheet.BeginInit();
            sheet.CacheOption = BitmapCacheOption.OnLoad;
            sheet.UriSource = new Uri(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "groom-" + breed + "-191.png"));
            sheet.EndInit();
            sheet.Freeze();
            foreach (object frame in (IEnumerable)pet["frames"]) {
                int[] rect = ((IEnumerable)frame).Cast<object>().Select<object, int>(Convert.ToInt32).ToArray();
                frames.Add(Isolate(new CroppedBitmap(sheet, new Int32Rect(rect[0], rect[1], rect[2], rect[3]))));
            }
            // One factor serves every frame so the figure keeps its size between frames; it fits
            // the widest frame into 80 px and the tallest into 104 px. For example, maxima of
            // 160×160 give min(0.5, 0.65) = 0.5.
            scale = Math.Min(80d / frames.Max(f => f.PixelWidth), 104d / frames.Max(f => f.PixelHeight));
            Draw(0);
            // Elapsed milliseconds divided by 2160 gives completed loops, and multiplying by the
            // frame count gives the frame index, so one loop takes 2160 ms whatever the frame
            // count. With 8 frames at 1350 ms, 1350/2160*8 = 5, so frame 5 shows; the modulo wraps
            // later loops.
            timer.Tick += (s, e) => Draw((int)((DateTime.UtcNow - start).TotalMilliseconds / 2160 * frames.Count) % frames.Count);
            // When the system's client-area animation setting is off, the timer never starts and
            // frame 0 stays on screen.
            if (SystemParameters.ClientAreaAnimation) timer.Start();
            Closed += (s, e) => timer.Stop();
            MouseLeftButtonDown += (s, e) => {
                double startLeft = Left, startTop = Top;
                try { DragMove(); } catch { }
                // DragMove returns once the button is released; a total horizontal plus vertical
                // movement under 4 px counts as a click rather than a move.
                if (Math.Abs(startLeft - Left) + Math.Abs(startTop - Top) < 4) restore(); else moved(Left, Top);
                e.Handled = true;
            };
        }

        private void Draw(int n) {
            var f = frames[n];
            image.Source = f;
            image.Width = f.PixelWidth * scale;
            image.Height = f.PixelHeight * scale;
            // Centers the frame in the 88 px width and puts its bottom edge at 108, leaving 4 px
            // below inside the 112 px height.
            Canvas.SetLeft(image, (88 - image.Width) / 2);
            Canvas.SetTop(image, 108 - image.Height);
        }

        /// <summary>
        /// Flood-fills 4-connected pixels with alpha above 64 and keeps the largest region plus a
        /// one-pixel ring around it; all other pixels become fully transparent.
        /// </summary>
        private static BitmapSource Isolate(BitmapSource source) {
            var converted = new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0);
            int width = source.PixelWidth, height = source.PixelHeight;
            byte[] pixels = new byte[width * height * 4];
            converted.CopyPixels(pixels, width * 4, 0);
            bool[] seen = new bool[width * height];
            List<int> best = new List<int>();
            for (int start = 0; start < seen.Length; start++) {
                if (seen[start] || pixels[start * 4 + 3] <= 64) continue;
                var queue = new List<int> { start };
                seen[start] = true;
                for (int n = 0; n < queue.Count; n++) {
                    int p = queue[n], x = p % width;
                    // Left and right neighbours become -1 at row edges so that p±1 cannot wrap
                    // into the adjacent row; the bounds check then drops up and down neighbours
                    // that fall outside the image.
                    int[] candidates = { x > 0 ? p - 1 : -1, x < width - 1 ? p + 1 : -1, p - width, p + width };
                    foreach (int q in candidates)
                        if (q >= 0 && q < seen.Length && !seen[q] && pixels[q * 4 + 3] > 64) {
                            seen[q] = true;
                            queue.Add(q);
                        }
                }
                // The strict comparison means that, on a tie, the region found first in row-major
                // order wins.
                if (queue.Count > best.Count) best = queue;
            }
            bool[] keep = new bool[width * height];
            foreach (int p in best) {
                int x = p % width, y = p / width;
                // Marking the 3×3 block around each kept pixel preserves faint edge pixels that
                // the alpha threshold excluded.
                for (int yy = y - 1; yy <= y + 1; yy++)
                    for (int xx = x - 1; xx <= x + 1; xx++)
                        if (xx >= 0 && xx < width && yy >= 0 && yy < height) keep[yy * width + xx] = true;
            }
            // Only alpha is cleared; the colour bytes stay as they were.
            for (int i = 0; i < keep.Length; i++) if (!keep[i]) pixels[i * 4 + 3] = 0;
            var result = BitmapSource.Create(width, height, 96, 96, PixelFormats.Bgra32, null, pixels, width * 4);
            result.Freeze();
            return result;
        }
    }
