/*
 * Shows one contact's photo clipped to a circle, with a small round presence badge, using the Lync
 * client model. Loading gets a client and finds the contact by the lyncSource URI. It then sizes
 * the photo from the string properties corner, picHeight and picWidth and queues beginThread. That
 * method subscribes to the contact and reads its presence, then, through a worker, shows the
 * cached photo or a silhouette, sizes the badge and attaches the change handler. updateStatus
 * picks the badge icon from availability and activity and decodes the photo stream, posting its UI
 * changes. Change events, focus and mouse entry call updateStatus, and reloadStatus reruns the
 * whole load.
 */
using Microsoft.Lync.Model;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace Skype4bControls
{
    /// <summary>
    /// Interaction logic for StatusControl.xaml
    /// </summary>
    public partial class StatusControl : System.Windows.Controls.UserControl
    {

        /// <summary>
        /// A folder under LocalApplicationData, ending with a separator so a file name can be
        /// appended directly.
        /// </summary>
        private string FolderPictureCache = System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData) + @"\BLOC\PictureCache\";


        /// <summary>
        /// Presence icons loaded from images packed in the Skype4bControls assembly, created anew
        /// for each instance; iconSil is the silhouette shown when there is no photo.
        /// </summary>
        System.Windows.Media.Imaging.BitmapImage iconLyncIn = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Skype4bControls;component/Images/lyncin2.png", UriKind.RelativeOrAbsolute));
        System.Windows.Media.Imaging.BitmapImage iconLyncBusy = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Skype4bControls;component/Images/lyncbusy2.png", UriKind.RelativeOrAbsolute));
        System.Windows.Media.Imaging.BitmapImage iconLyncDND = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Skype4bControls;component/Images/lyncdnd.png", UriKind.RelativeOrAbsolute));
        System.Windows.Media.Imaging.BitmapImage iconLyncAway = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Skype4bControls;component/Images/lyncaway2.png", UriKind.RelativeOrAbsolute));
        System.Windows.Media.Imaging.BitmapImage iconLyncOffline = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Skype4bControls;component/Images/lyncoffline.png", UriKind.RelativeOrAbsolute));
        System.Windows.Media.Imaging.BitmapImage iconLyncOOF = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Skype4bControls;component/Images/lyncoof.png", UriKind.RelativeOrAbsolute));
        System.Windows.Media.Imaging.BitmapImage iconSil = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Skype4bControls;component/Images/sil.png", UriKind.RelativeOrAbsolute));

        #region properties

        public static readonly DependencyProperty PlyncClient
                               = DependencyProperty.Register("lyncClient", typeof(LyncClient),
                                         typeof(StatusControl), new PropertyMetadata(null));

        public static readonly DependencyProperty PlyncSource
                               = DependencyProperty.Register("lyncSource", typeof(string),
                                         typeof(StatusControl), new PropertyMetadata(string.Empty));
        public static readonly DependencyProperty _height
                       = DependencyProperty.Register("picHeight", typeof(string),
                                 typeof(StatusControl), new PropertyMetadata(string.Empty));
        public static readonly DependencyProperty _width
                               = DependencyProperty.Register("picWidth", typeof(string),
                                         typeof(StatusControl), new PropertyMetadata(string.Empty));

        public static readonly DependencyProperty bColor
                               = DependencyProperty.Register("bColor", typeof(Brush),
                                         typeof(StatusControl), new PropertyMetadata(Brushes.DodgerBlue));

        public static readonly DependencyProperty _corner
                       = DependencyProperty.Register("corner", typeof(string),
                                 typeof(StatusControl), new PropertyMetadata(string.Empty));

        public static readonly DependencyProperty _center
                               = DependencyProperty.Register("center", typeof(string),
                                         typeof(StatusControl), new PropertyMetadata(string.Empty));

        public string lyncSource {
            get { return (string)GetValue(PlyncSource); }
            set { SetValue(PlyncSource, value); }
        }
        public string picHeight
        {
            get { return (string)GetValue(_height); }
            set { SetValue(_height, value); }
        }
        public string picWidth
        {
            get { return (string)GetValue(_width); }
            set { SetValue(_width, value); }
        }

        public string corner
        {
            get { return (string)GetValue(_corner); }
            set { SetValue(_corner, value); }
        }

        public string center
        {
            get { return (string)GetValue(_center); }
            set { SetValue(_center, value); }
        }

        public LyncClient lyncClient
        {
            get { return (LyncClient)GetValue(PlyncClient); }
            set { SetValue(PlyncClient, value); }
        }

        #endregion

        /// <summary>
        /// Parameterless delegate used to post beginThread to the dispatcher.
        /// </summary>
        private delegate void LoadDelegate();

        Dispatcher dispatcher;

        Contact c;
        ContactSubscription cs;

        /// <summary>
        /// Last photo decoded by updateStatus; beginThread shows it, or the silhouette while it is
        /// still null.
        /// </summary>
        System.Windows.Media.Imaging.BitmapImage cacheImage = null;

        public StatusControl()
        {
            InitializeComponent();
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                try
                {
                    // Falls back to the running client when none is bound; if reading the property
                    // throws, the catch asks for the client again.
                    if (lyncClient == null)
                    {
                        lyncClient = LyncClient.GetClient(false);
                    }
                }
                catch
                {
                    lyncClient = LyncClient.GetClient(false);
                }
                try
                {
                    // On failure c keeps its earlier value, which is null on a first load; later
                    // uses of c then throw and are caught.
                    c = lyncClient.ContactManager.GetContactByUri(lyncSource);
                }
                catch { }
                // The clip is a circle of radius corner centred at (corner, corner), so it covers
                // a square of side twice corner from the top-left. Example: corner "20" with
                // picHeight and picWidth "40" gives a circle that exactly fills the 40 by 40
                // photo, and the control becomes 44 by 44.
                EllipseGeometry ellipseClip = new EllipseGeometry();
                ellipseClip.RadiusX = Convert.ToDouble(corner);
                ellipseClip.RadiusY = Convert.ToDouble(corner);
                ellipseClip.Center = new System.Windows.Point(Convert.ToDouble(corner), Convert.ToDouble(corner));

                userPhoto.Clip = ellipseClip;
                userPhoto.Height = Convert.ToDouble(picHeight);
                userPhoto.Width = Convert.ToDouble(picWidth);
                this.Height = Convert.ToDouble(picHeight) + 4;
                this.Width = Convert.ToDouble(picWidth) + 4;


                // An empty source stops after sizing, so the photo area is laid out but no contact
                // is subscribed or shown.
                if (string.IsNullOrEmpty(lyncSource))
                {
                    return;
                }
                // Posted at Background, so dispatcher work of higher priority, such as layout and
                // rendering, runs first.
                this.Dispatcher.BeginInvoke(DispatcherPriority.Background, new LoadDelegate(beginThread));
            }
            catch { }
        }

        private void beginThread()
        {
            try
            {
                // Parallel.Invoke waits for both calls, and this method runs on the dispatcher, so
                // the UI thread is held until subscribe and updateStatus return; updateStatus only
                // posts its own UI changes.
                Parallel.Invoke(() =>
                {
                    subscribe();
                }, () =>
                {
                    updateStatus();
                });
            }
            catch { }
            // The follow-up is posted from a worker at DataBind, which outranks the Background
            // priority of the photo work in updateStatus, so it can run first. On a first load
            // cacheImage is then still null and the silhouette appears, and the decoded photo
            // replaces it when the Background work runs.
            Task.Run(() =>
            {
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        if (cacheImage != null)
                        {
                            userPhoto.Source = cacheImage;
                        }
                        else
                        {
                            userPhoto.Source = iconSil;
                        }
                        dispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;

                        try
                        {
                            // The badge is a quarter of the photo height, with a white backing 4
                            // larger: for a 40-high photo the badge is 10 with radius 5, and the
                            // backing is 14.
                            double badgeSize = userPhoto.Height / 4;
                            double badgeRadius = badgeSize / 2;
                            statusPhoto.Height = badgeSize;
                            statusPhoto.Width = badgeSize;
                            whitePhoto.Height = badgeSize + 4;
                            whitePhoto.Width = badgeSize + 4;

                            EllipseGeometry ellipseClip = new EllipseGeometry();
                            ellipseClip.RadiusX = badgeRadius;
                            ellipseClip.RadiusY = badgeRadius;
                            ellipseClip.Center = new System.Windows.Point(badgeRadius, badgeRadius);

                            statusPhoto.Clip = ellipseClip;
                        }
                        catch { }
                        // The change handler is attached after the badge is sized; it is taken off
                        // first, so another pass through beginThread adds no second one.
                        c.ContactInformationChanged -= c_ContactInformationChanged;
                        c.ContactInformationChanged += c_ContactInformationChanged;
                    }
                    catch { }
                }), DispatcherPriority.DataBind, null);
            });
        }



        /// <summary>
        /// The arguments are ignored; every change, whatever its type, rereads availability,
        /// activity and photo.
        /// </summary>
        private void c_ContactInformationChanged(object sender, ContactInformationChangedEventArgs e)
        {
            try
            {
                updateStatus();
            }
            catch { }
        }

        private void updatePic(System.Windows.Media.Imaging.BitmapImage b)
        {
            try
            {
                userPhoto.Source = b;
            }
            catch { }
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            // Loaded attaches the handler again when the control comes back.
            if (c != null) { c.ContactInformationChanged -= c_ContactInformationChanged; }
        }


        /// <summary>
        /// Subscribes at High refresh to the contact's presence, details and photo, so changes to
        /// them can be reported for c.
        /// </summary>
        private void subscribe()
        {
            try
            {
                // A reload replaces the subscription, so the previous one is ended first.
                if (cs != null) { cs.Unsubscribe(); }
                cs = lyncClient.ContactManager.CreateSubscription();
                cs.AddContact(c);
                List<ContactInformationType> cList = new List<ContactInformationType>();

                cList.Add(ContactInformationType.Availability);
                cList.Add(ContactInformationType.ActivityId);
                cList.Add(ContactInformationType.ActivityPublishingChoice);
                cList.Add(ContactInformationType.AwayMessage);
                cList.Add(ContactInformationType.Location);

            cList.Add(ContactInformationType.DisplayName);
            cList.Add(ContactInformationType.FirstName);
            cList.Add(ContactInformationType.LastName);
            cList.Add(ContactInformationType.WorkPhone);
            cList.Add(ContactInformationType.CellPhone);
            cList.Add(ContactInformationType.CompanyPhone);
            cList.Add(ContactInformationType.WorkEmail);
            cList.Add(ContactInformationType.HomePhone);
            cList.Add(ContactInformationType.OtherPhone);
            cList.Add(ContactInformationType.Photo);

                cs.Subscribe(ContactSubscriptionRefreshRate.High, cList);
            }
            catch { }
        }

        private void updateStatus()
        {
            try
            {
                // Read on the calling thread, which may be a worker; only the UI updates below are
                // posted to the dispatcher.
                object availability = c.GetContactInformation(ContactInformationType.Availability);


                // Offline is the default, so Offline, None and any value not tested below show the
                // offline icon, as does a failed cast.
                System.Windows.Media.Imaging.BitmapImage bmP = iconLyncOffline;
                try
                {

                    // Several availability values share the away and busy icons.
                    if ((ContactAvailability)availability == ContactAvailability.Away | (ContactAvailability)availability == ContactAvailability.TemporarilyAway | (ContactAvailability)availability == ContactAvailability.FreeIdle) { bmP = iconLyncAway; }
                    if ((ContactAvailability)availability == ContactAvailability.Busy | (ContactAvailability)availability == ContactAvailability.BusyIdle) { bmP = iconLyncBusy; }
                    if ((ContactAvailability)availability == ContactAvailability.Free) { bmP = iconLyncIn; }
                    if ((ContactAvailability)availability == ContactAvailability.DoNotDisturb) { bmP = iconLyncDND; }
                    try
                    {
                        // An "Out of Office" activity overrides the availability icon. A null
                        // activity throws on ToString, and the icon chosen above stays.
                        if (c.GetContactInformation(ContactInformationType.ActivityId).ToString() == "Out of Office")
                            bmP = iconLyncOOF;
                    }
                    catch { }
                }
                catch { }
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        statusPhoto.Source = bmP;
                    }
                    catch { }
                    System.Windows.Media.Imaging.BitmapImage bitmapI = new System.Windows.Media.Imaging.BitmapImage();
                    try
                    {
                        using (System.IO.Stream stream = c.GetContactInformation(ContactInformationType.Photo) as Stream)
                        {
                            if (stream != null)
                            {
                                // Decoded at twice corner, the clip's diameter: corner "20" gives
                                // 40 by 40 pixels. A non-integer corner such as "20.5" makes
                                // Convert.ToInt32 throw, and the photo is left as it was.
                                bitmapI.DecodePixelHeight = Convert.ToInt32(corner) * 2;
                                bitmapI.DecodePixelWidth = Convert.ToInt32(corner) * 2;
                                bitmapI.BeginInit();
                                // Decoded at EndInit, before the using block disposes the stream.
                                bitmapI.CacheOption = BitmapCacheOption.OnLoad;
                                bitmapI.StreamSource = stream;
                                bitmapI.EndInit();
                                // Kept for beginThread, which shows it on a later load before a
                                // fresh decode.
                                cacheImage = bitmapI;
                                if (userPhoto.Source != bitmapI)
                                {
                                    userPhoto.Source = bitmapI;
                                }
                            }
                            else
                            { 
                                // With no photo stream, the silhouette replaces any earlier photo,
                                // while cacheImage still holds the last decoded one.
                                userPhoto.Source = iconSil;
                            }
                        }
                    }
                    catch { }
                }), DispatcherPriority.Background, null);
            }
            catch { }
        }

        /// <summary>
        /// Reruns the whole load with null arguments, which the handler ignores. This covers the
        /// client and contact lookup by lyncSource, the sizing, and, through beginThread, a fresh
        /// subscription that ends the previous one.
        /// </summary>
        public void reloadStatus()
        {
            try
            {
                UserControl_Loaded(null, null);
            }
            catch { }
        }

        /// <summary>
        /// Returns true only when the file does not exist; an existing file, or a failure while
        /// checking, gives false.
        /// </summary>
        public bool fileNeedsUpdate(string file)
        {
            bool fileNeedsUpdate = false;
            try
            {
                if (!System.IO.File.Exists(file))
                {
                    fileNeedsUpdate = true;
                }
            }
            catch { }
            return fileNeedsUpdate;
        }

        private void UserControl_GotFocus(object sender, RoutedEventArgs e)
        {
            try
            {
                // Focus, like mouse entry below, rereads presence and photo without waiting for a
                // change event.
                updateStatus();
            }
            catch { }
        }

        private void UserControl_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            try
            {
                updateStatus();
            }
            catch { }
        }

        private void UserControl_Initialized(object sender, EventArgs e)
        {
        }

        private void UserControl_SourceUpdated(object sender, DataTransferEventArgs e)
        {
            // Reruns the full load through reloadStatus, which looks the contact up again by
            // lyncSource.
            reloadStatus();
        }
    }
}
