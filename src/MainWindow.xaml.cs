/*
 * Connects to the iRacing SDK wrapper, tracks the connection, replay state and the local driver's
 * user ID and car index, and once all of them are known fetches that driver's profile JSON from a
 * configured server into an edit form. Each change to that tracked state runs UpdateStatus, which
 * enables or disables the form, sets the status badge and either starts a fetch or clears the
 * fields. Update PUTs the form as JSON, then PUTs a PNG of the cropped picture or DELETEs it, and
 * re-fetches; Remove DELETEs the profile and re-fetches. The picture is panned by dragging and
 * zoomed with the wheel, clamped so it keeps covering its border, and RenderPicture bakes that
 * view into the upload.
 */
using System;
using System.ComponentModel;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using iRacingSdkWrapper;
using Microsoft.Win32;
using Newtonsoft.Json;

namespace DriverInformation
{
    public partial class MainWindow
    {
        /// <summary>
        /// All endpoints hang off the ServerBase app setting; a profile URL is this base plus
        /// "/profiles/" plus the driver ID, e.g. ".../profiles/123".
        /// </summary>
        private static readonly string serverBase = ConfigurationManager.AppSettings["ServerBase"];
        private static readonly string profileBase = serverBase + "/profiles/";
        private static readonly string pictureBase = serverBase + "/pictures/";

        /// <summary>
        /// Started at the end of the constructor and stopped when the window closes.
        /// </summary>
        private readonly SdkWrapper sdkWrapper;
        /// <summary>
        /// The nullable state fields use null for "not known yet"; UpdateStatus tests for explicit
        /// true or false, so null never counts as connected or as live driving.
        /// </summary>
        private bool? connected;
        private bool? replayPlaying;
        private int? driverId;
        private int? driverCarIdx;
        /// <summary>
        /// Mouse position relative to imageBorder when the drag began, paired with the translation
        /// in effect at that moment.
        /// </summary>
        private Point panStart;
        private Point panOrigin;
        private readonly TranslateTransform translateTransform;
        private readonly ScaleTransform scaleTransform;

        public MainWindow()
        {
            this.InitializeComponent();

            // The XAML must give imageBox a TransformGroup holding a TranslateTransform and a
            // ScaleTransform; otherwise the cast or First throws and the window cannot be built.
            this.translateTransform = (TranslateTransform)((TransformGroup)this.imageBox.RenderTransform).Children.First(transform => transform is TranslateTransform);
            this.scaleTransform = (ScaleTransform)((TransformGroup)this.imageBox.RenderTransform).Children.First(transform => transform is ScaleTransform);

            // Each field is already null, so these setters see no change and do not call
            // UpdateStatus; the explicit call below draws the initial "Waiting for iRacing" state.
            this.ReplayPlaying = default;
            this.Connected = default;
            this.DriverId = default;
            this.DriverCarIdx = default;
            this.DriverData = null;

            this.UpdateStatus();

            this.sdkWrapper = new SdkWrapper { TelemetryUpdateFrequency = 10 };
            // Handlers are attached before Start so no early connection or session event is
            // missed.
            this.sdkWrapper.Connected += this.SdkWrapper_Connected;
            this.sdkWrapper.Disconnected += this.SdkWrapper_Disconnected;
            this.sdkWrapper.SessionInfoUpdated += this.SdkWrapper_SessionInfoUpdated;
            this.sdkWrapper.TelemetryUpdated += this.SdkWrapper_TelemetryUpdated;
            this.sdkWrapper.Start();
        }

        private void MainWindow_Closing(object sender, CancelEventArgs e)
        {
            this.sdkWrapper.Stop();
        }

        private void SdkWrapper_TelemetryUpdated(object sender, SdkWrapper.TelemetryUpdatedEventArgs e)
        {
            // Arrives many times a second, but the setter only calls UpdateStatus when the value
            // flips, so the profile is not re-fetched on every update.
            this.ReplayPlaying = e.TelemetryInfo.IsReplayPlaying.Value;
        }

        private void SdkWrapper_SessionInfoUpdated(object sender, SdkWrapper.SessionInfoUpdatedEventArgs e)
        {
            try
            {
                // A missing or unparsable ID becomes null, which leaves the form disabled.
                this.DriverId = int.TryParse(e.SessionInfo["DriverInfo"]["DriverUserID"].Value, out var driverId) ? driverId : (int?)default;
                this.DriverCarIdx = int.TryParse(e.SessionInfo["DriverInfo"]["DriverCarIdx"].Value, out var driverCarIdx) ? driverCarIdx : (int?)default;
                // Looks the driver up in the Drivers list by car index. DriverName has no change
                // logic, so it is only shown when DisplayDriverData next runs; the fetch started
                // by the setters above finishes after this line has run.
                this.DriverName = e.SessionInfo["DriverInfo"]["Drivers"]["CarIdx", this.DriverCarIdx]["UserName"].Value;
            }
            catch (YamlQuery.YamlQueryException)
            {
                // Any YAML lookup failure resets all three values, which disables and clears the
                // form.
                this.DriverId = default;
                this.DriverCarIdx = default;
                this.DriverName = string.Empty;
            }
        }

        private void SdkWrapper_Disconnected(object sender, EventArgs e)
        {
            this.Connected = false;
        }

        private void SdkWrapper_Connected(object sender, EventArgs e)
        {
            this.Connected = true;
        }

        private bool? Connected
        {
            get => this.connected;
            set
            {
                // Only a real change calls UpdateStatus, so repeating the same value does not
                // trigger another fetch.
                if (this.Connected != value)
                {
                    this.connected = value;
                    this.UpdateStatus();
                }
            }
        }

        private bool? ReplayPlaying
        {
            get => this.replayPlaying;
            set
            {
                if (this.replayPlaying != value)
                {
                    this.replayPlaying = value;
                    this.UpdateStatus();
                }
            }
        }

        private int? DriverId
        {
            get => this.driverId;
            set
            {
                if (this.driverId != value)
                {
                    this.driverId = value;
                    this.UpdateStatus();
                }
            }
        }

        private int? DriverCarIdx
        {
            get => this.driverCarIdx;
            set
            {
                if (this.driverCarIdx != value)
                {
                    this.driverCarIdx = value;
                    this.UpdateStatus();
                }
            }
        }

        private string DriverName
        {
            get;
            set;
        }

        /// <summary>
        /// Parsed JSON from the profile endpoint, or null when no driver is selected or the fetch
        /// failed.
        /// </summary>
        private dynamic DriverData
        {
            get;
            set;
        }

        private void UpdateStatus()
        {
            // Example: connected but no telemetry yet leaves ReplayPlaying null, so this is false
            // and the badge below reads "Waiting for session".
            var driverSelected = this.Connected == true && this.ReplayPlaying == false && this.DriverCarIdx.HasValue && this.DriverId.HasValue;
            if (driverSelected)
            {
                // The fetch runs without being awaited; the fields keep their old text until the
                // response arrives and DisplayDriverData runs.
                this.ReadDriverData();
            }
            else
            {
                // With no driver selected DisplayDriverData takes its clearing branch.
                this.DisplayDriverData();
            }

            // The iRacing ID and name boxes are not toggled here; they only ever show values.
            this.firstNameTextBox.IsEnabled = driverSelected;
            this.lastNameTextBox.IsEnabled = driverSelected;
            this.suffixTextBox.IsEnabled = driverSelected;
            this.countryComboBox.IsEnabled = driverSelected;
            this.homeTownTextBox.IsEnabled = driverSelected;
            this.birthDateDatePicker.IsEnabled = driverSelected;
            this.teamTextBox.IsEnabled = driverSelected;
            this.headerTextBox.IsEnabled = driverSelected;
            this.infoTextBox.IsEnabled = driverSelected;
            this.bioTextBox.IsEnabled = driverSelected;
            this.latestNewsTextBox.IsEnabled = driverSelected;
            this.websiteTextBox.IsEnabled = driverSelected;
            this.youtubeTextBox.IsEnabled = driverSelected;
            this.twitterTextBox.IsEnabled = driverSelected;
            this.twitchTextBox.IsEnabled = driverSelected;
            this.facebookTextBox.IsEnabled = driverSelected;
            this.imageBox.IsEnabled = driverSelected;
            this.imageBorder.IsEnabled = driverSelected;
            this.loadImageButton.IsEnabled = driverSelected;
            this.removeButton.IsEnabled = driverSelected;
            this.updateButton.IsEnabled = driverSelected;

            if (this.Connected == true)
            {
                if (this.ReplayPlaying == false)
                {
                    this.iRacingStatus.Content = "Connected";
                    this.iRacingStatus.Background = new SolidColorBrush(Color.FromRgb(0x00, 0xaa, 0x00));
                }
                else
                {
                    this.iRacingStatus.Content = "Waiting for session";
                    this.iRacingStatus.Background = new SolidColorBrush(Color.FromRgb(0xff, 0x66, 0x00));
                }
            }
            else
            {
                this.iRacingStatus.Content = "Waiting for iRacing";
                this.iRacingStatus.Background = new SolidColorBrush(Color.FromRgb(0xdd, 0x00, 0x00));
            }
        }

        /// <summary>
        /// The driver ID is captured before the await and compared afterwards, so a slow response
        /// for an earlier driver is dropped. Example: a request for 5 is in flight, the session
        /// switches to 7, the reply for 5 arrives and is discarded because 5 != 7.
        /// </summary>
        private async void ReadDriverData()
        {
            var driverId = this.DriverId;
            dynamic driverData;
            try
            {
                using (var httpClient = new HttpClient())
                {
                    var driverDataJsonString = await httpClient.GetStringAsync(new Uri(profileBase + this.DriverId.ToString()));
                    driverData = JsonConvert.DeserializeObject(driverDataJsonString);
                }
            }
            catch (Exception exception) when (exception is HttpRequestException || exception is TaskCanceledException || exception is JsonException)
            {
                // A failed request, timeout or bad JSON leaves DriverData null, so the form shows
                // only the iRacing ID and name with blank fields.
                driverData = null;
            }

            if (driverId == this.DriverId)
            {
                this.DriverData = driverData;
                this.DisplayDriverData();
            }
        }

        private void DisplayDriverData()
        {
            var driverSelected = this.Connected == true && this.ReplayPlaying == false && this.DriverCarIdx.HasValue && this.DriverId.HasValue;
            if (driverSelected && this.DriverData != null)
            {
                // The picture URL is a path relative to the server base, joined in the LoadImage
                // call below.
                var pictureUrl = (string)this.DriverData.pictureUrl;
                this.iRacingIdTextBox.Text = this.DriverId.ToString();
                this.iRacingNameTextBox.Text = this.DriverName;
                this.firstNameTextBox.Text = (string)this.DriverData.firstName;
                this.lastNameTextBox.Text = (string)this.DriverData.lastName;
                this.suffixTextBox.Text = (string)this.DriverData.suffix;
                this.countryComboBox.Text = (string)this.DriverData.country;
                this.homeTownTextBox.Text = (string)this.DriverData.hometown;
                this.teamTextBox.Text = (string)this.DriverData.team;
                this.headerTextBox.Text = (string)this.DriverData.header;
                this.infoTextBox.Text = (string)this.DriverData.info;
                this.bioTextBox.Text = this.DriverData.bio.ToString();
                this.latestNewsTextBox.Text = this.DriverData.latestNews.ToString();
                this.websiteTextBox.Text = (string)this.DriverData.website;
                this.youtubeTextBox.Text = (string)this.DriverData.youtube;
                this.twitterTextBox.Text = (string)this.DriverData.twitter;
                this.twitchTextBox.Text = (string)this.DriverData.twitch;
                this.facebookTextBox.Text = (string)this.DriverData.facebook;
                // "2001-01-01" is the value UploadDriver sends when no date is picked, so it is
                // shown as an empty date here.
                this.birthDateDatePicker.Text = ((string)this.DriverData.birthdate) == "2001-01-01" ? string.Empty : (string)this.DriverData.birthdate;

                if (!string.IsNullOrWhiteSpace(pictureUrl))
                {
                    // LoadImage may finish later through DownloadCompleted because the image is
                    // fetched over HTTP.
                    this.LoadImage(serverBase + pictureUrl);
                }
                else
                {
                    this.imageBox.Source = null;
                }
            }
            else
            {
                // Selected but without data, the driver's iRacing identity is still shown so the
                // user can fill in a new profile.
                if (driverSelected)
                {
                    this.iRacingIdTextBox.Text = this.DriverId.ToString();
                    this.iRacingNameTextBox.Text = this.DriverName;
                }
                else
                {
                    this.iRacingIdTextBox.Text = string.Empty;
                    this.iRacingNameTextBox.Text = string.Empty;
                }
                this.firstNameTextBox.Text = string.Empty;
                this.lastNameTextBox.Text = string.Empty;
                this.suffixTextBox.Text = string.Empty;
                this.countryComboBox.Text = string.Empty;
                this.homeTownTextBox.Text = string.Empty;
                this.birthDateDatePicker.Text = string.Empty;
                this.teamTextBox.Text = string.Empty;
                this.headerTextBox.Text = string.Empty;
                this.infoTextBox.Text = string.Empty;
                this.bioTextBox.Text = string.Empty;
                this.latestNewsTextBox.Text = string.Empty;
                this.websiteTextBox.Text = string.Empty;
                this.youtubeTextBox.Text = string.Empty;
                this.twitterTextBox.Text = string.Empty;
                this.twitchTextBox.Text = string.Empty;
                this.facebookTextBox.Text = string.Empty;
                this.imageBox.Source = null;
            }
        }

        private void UpdateButton_Click(object sender, RoutedEventArgs e)
        {
            this.UploadDriver();
        }

        private void RemoveButton_Click(object sender, RoutedEventArgs e)
        {
            this.RemoveDriver();
        }

        private async void UploadDriver()
        {
            // The property names are the JSON keys read back in DisplayDriverData; the birth date
            // is sent as invariant "yyyy-MM-dd", or the "2001-01-01" placeholder when none is
            // selected.
            var driverData = new
            {
                firstName = this.firstNameTextBox.Text,
                lastName = this.lastNameTextBox.Text,
                suffix = this.suffixTextBox.Text,
                country = this.countryComboBox.Text,
                hometown = this.homeTownTextBox.Text,
                birthdate = this.birthDateDatePicker.SelectedDate?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? "2001-01-01",
                team = this.teamTextBox.Text,
                header = this.headerTextBox.Text,
                info = this.infoTextBox.Text,
                bio = this.bioTextBox.Text,
                latestNews = this.latestNewsTextBox.Text,
                website = this.websiteTextBox.Text,
                youtube = this.youtubeTextBox.Text,
                twitter = this.twitterTextBox.Text,
                twitch = this.twitchTextBox.Text,
                facebook = this.facebookTextBox.Text
            };
            // Rendered before any await, from the current pan and zoom; an empty image box means
            // the stored picture is deleted instead.
            var picture = this.imageBox.Source == null ? null : this.RenderPicture();

            using (var client = new HttpClient())
            {
                try
                {
                    var profileContent = new StringContent(JsonConvert.SerializeObject(driverData), Encoding.UTF8, "application/json");
                    // ConfigureAwait(true) keeps the continuation on the UI thread, which
                    // ReadDriverData needs because it touches controls.
                    var response = await client.PutAsync(new Uri(profileBase + this.DriverId.ToString()), profileContent).ConfigureAwait(true); // Force main thread

                    response.Dispose();

                    // The picture request is sent only after the profile request has completed.
                    if (picture == null)
                    {
                        response = await client.DeleteAsync(new Uri(pictureBase + this.DriverId.ToString())).ConfigureAwait(true);
                    }
                    else
                    {
                        var pictureContent = new ByteArrayContent(picture);
                        pictureContent.Headers.ContentType = new MediaTypeHeaderValue("image/png");
                        response = await client.PutAsync(new Uri(pictureBase + this.DriverId.ToString()), pictureContent).ConfigureAwait(true);
                    }

                    response.Dispose();
                }
                catch (Exception exception) when (exception is HttpRequestException || exception is TaskCanceledException)
                {
                }
            }

            // Re-reads the profile after the requests, whether they succeeded or not, so the form
            // shows what the server holds.
            this.ReadDriverData();
        }

        /// <summary>
        /// Draws the source at imageBox's unscaled size under the same transform group, into a
        /// bitmap the size of the border at 96 DPI, so the PNG holds exactly the visible crop.
        /// Example: border 200x200, image 400x300 at scale 0.667 is drawn 267x200 and shifted by
        /// the pan, giving a 200x200 PNG.
        /// </summary>
        private byte[] RenderPicture()
        {
            var visual = new DrawingVisual();
            using (var context = visual.RenderOpen())
            {
                context.PushTransform(this.imageBox.RenderTransform);
                context.DrawImage(this.imageBox.Source, new Rect(0, 0, this.imageBox.Width, this.imageBox.Height));
            }

            var bitmap = new RenderTargetBitmap((int)this.imageBorder.Width, (int)this.imageBorder.Height, 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(visual);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            using (var stream = new MemoryStream())
            {
                encoder.Save(stream);
                return stream.ToArray();
            }
        }

        private async void RemoveDriver()
        {
            using (var client = new HttpClient())
            {
                try
                {
                    // ConfigureAwait(true) keeps the follow-up ReadDriverData on the UI thread.
                    var response = await client.DeleteAsync(new Uri(profileBase + this.DriverId.ToString())).ConfigureAwait(true); // Force main thread

                    response.Dispose();
                }
                catch (Exception exception) when (exception is HttpRequestException || exception is TaskCanceledException)
                {
                }
            }

            this.ReadDriverData();
        }

        private void ImageBox_LeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Capturing the mouse keeps MouseMove events coming while the pointer leaves the
            // image, until the button is released.
            this.imageBox.CaptureMouse();
            this.panStart = e.GetPosition(this.imageBorder);
            this.panOrigin = new Point(this.translateTransform.X, this.translateTransform.Y);
        }

        private void ImageBox_MouseMove(object sender, MouseEventArgs e)
        {
            if (this.imageBox.IsMouseCaptured)
            {
                // v is the drag distance from the press point; the new translation is the starting
                // translation moved by the drag, clamped to between zero and border minus scaled
                // image size. Example: border 200 wide, image 400 wide at scale 1 gives X in
                // [-200, 0], so no gap opens at either edge.
                var v = this.panStart - e.GetPosition(this.imageBorder);
                this.translateTransform.X = Math.Max(Math.Min(this.panOrigin.X - v.X, 0), this.imageBorder.Width - this.imageBox.Width * this.scaleTransform.ScaleX);
                this.translateTransform.Y = Math.Max(Math.Min(this.panOrigin.Y - v.Y, 0), this.imageBorder.Height - this.imageBox.Height * this.scaleTransform.ScaleY);
            }
        }

        private void ImageBox_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            this.imageBox.ReleaseMouseCapture();
        }

        private void ImageBox_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            // x and y are the image coordinates now at the border's centre, so the zoom keeps that
            // point centred.
            var x = (this.imageBorder.Width / 2 - this.translateTransform.X) / this.scaleTransform.ScaleX;
            var y = (this.imageBorder.Height / 2 - this.translateTransform.Y) / this.scaleTransform.ScaleY;
            // Delta divided by its absolute value is just its sign, so each wheel notch changes
            // the scale by 0.05 either way.
            var scale = this.scaleTransform.ScaleX + e.Delta / 20d / Math.Abs(e.Delta);
            // Floors the scale so the image still covers the border. Example: image 400x300,
            // border 200x200 and scale 0.6: width 240 passes, height 180 fails, so the scale
            // becomes 0.667; raising it cannot undo the width check.
            if (this.imageBox.Width * scale < this.imageBorder.Width)
                scale = this.imageBorder.Width / this.imageBox.Width;
            if (this.imageBox.Height * scale < this.imageBorder.Height)
                scale = this.imageBorder.Height / this.imageBox.Height;
            this.scaleTransform.ScaleX = scale;
            this.scaleTransform.ScaleY = scale;
            // Moves the remembered centre point back to the border's centre at the new scale, then
            // applies the same edge clamp as panning.
            this.translateTransform.X = Math.Max(Math.Min(this.imageBorder.Width / 2 - x * scale, 0), this.imageBorder.Width - this.imageBox.Width * this.scaleTransform.ScaleX);
            this.translateTransform.Y = Math.Max(Math.Min(this.imageBorder.Height / 2 - y * scale, 0), this.imageBorder.Height - this.imageBox.Height * this.scaleTransform.ScaleY);
        }

        private void LoadImageButton_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog
            {
                Title = "Driver picture",
                Filter = "Image files (*.png;*.jpg)|*.png;*.jpg"
            };
            if (dialog.ShowDialog() == true)
            {
                this.LoadImage(dialog.FileName);
            }
        }

        private void RemoveImageButton_Click(object sender, RoutedEventArgs e)
        {
            // Clearing the source makes the next Update delete the stored picture.
            this.imageBox.Source = null;
        }

        /// <summary>
        /// Handles local file paths and server URLs alike; the handler is attached before init so a
        /// remote download's completion is not missed. A local file loads inside EndInit, so
        /// IsDownloading is false and it is shown at once. The path must be absolute or the Uri
        /// constructor throws.
        /// </summary>
        private void LoadImage(string path)
        {
            var image = new BitmapImage();
            image.DownloadCompleted += this.Image_DownloadCompleted;
            image.BeginInit();
            image.UriSource = new Uri(path, UriKind.Absolute);
            image.EndInit();
            if (!image.IsDownloading)
            {
                this.DisplayImage(image);
            }
        }

        private void Image_DownloadCompleted(object sender, EventArgs e)
        {
            // Also shows the image if the user has meanwhile loaded a different one; whichever
            // finishes last is displayed.
            if (sender is BitmapImage image)
            {
                this.DisplayImage(image);
            }
        }

        private void DisplayImage(BitmapImage image)
        {
            // The larger of the two ratios fills the border: one dimension fits exactly and the
            // other overflows, ready for panning. Example: border 200x200, image 400x300 gives
            // max(0.5, 0.667) = 0.667.
            var scale = Math.Max(this.imageBorder.Width / image.Width, this.imageBorder.Height / image.Height);
            if (scale > 0)
            {
                // The box takes the image's natural size so the scale transform alone sets the
                // displayed size, matching the arithmetic in panning, zooming and RenderPicture.
                this.imageBox.Width = image.Width;
                this.imageBox.Height = image.Height;
                this.imageBox.Source = image;
                this.scaleTransform.ScaleX = scale;
                this.scaleTransform.ScaleY = scale;
                // The pan resets so the image's top-left corner sits at the border's corner.
                this.translateTransform.X = 0;
                this.translateTransform.Y = 0;
            }
        }
    }
}
