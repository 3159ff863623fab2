/*
 * Shows a Lync contact's photo clipped to a circle, with a presence badge. Setting lyncSource
 * looks the contact up at once. Loaded then gets the client, looks the contact up again, sizes and
 * clips the photo from the string properties corner, picHeight and picWidth, and queues
 * beginThread on the dispatcher. beginThread runs subscribe and updateStatus in parallel, then
 * posts a UI step that shows the cached photo or a silhouette, sizes the badge and attaches the
 * change handler. Every change event calls updateStatus, which picks a badge icon from
 * availability and activity and, on the UI thread, decodes the contact photo into cacheImage.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Microsoft.Lync.Model;
using System.Windows.Media.Imaging;
using System.Windows.Threading;


namespace Skype4bControls
{
    /// <summary>
    /// Interaction logic for UserControl1.xaml
    /// </summary>
    public partial class UserControl1 : UserControl
    {
     
        /// <summary>
        /// Backs lyncClient; the null default makes Loaded call GetClient.
        /// </summary>
        public static readonly DependencyProperty PlyncClient = DependencyProperty.Register(
            "lyncClient", typeof(LyncClient), typeof(UserControl1), new PropertyMetadata(default(LyncClient)));



        /// <summary>
        /// Changing the URI replaces this control's contact at once, before Loaded runs.
        /// </summary>
        public static readonly DependencyProperty PlyncSource = DependencyProperty.Register(
            "lyncSource", typeof(string), typeof(UserControl1),
            new PropertyMetadata(string.Empty, textChangedCallBack));

      
        public static readonly DependencyProperty _height = DependencyProperty.Register(
            "picHeight", typeof(string), typeof(UserControl1),
            new PropertyMetadata(string.Empty));


        /// <summary>
        /// Backs picWidth, converted the same way as picHeight.
        /// </summary>
        public static readonly DependencyProperty _width = DependencyProperty.Register(
            "picWidth", typeof(string), typeof(UserControl1),
            new PropertyMetadata(string.Empty));

        public static readonly DependencyProperty bColor = DependencyProperty.Register(
            "bColor", typeof(Brush), typeof(UserControl1),
            new PropertyMetadata(Brushes.DodgerBlue));

   
        /// <summary>
        /// Backs corner, the clip radius as a string. Loaded reads it as a double for the clip, but
        /// updateStatus reads it with Convert.ToInt32 for the decode size, so a value such as
        /// "12.5" clips fine while the photo decode throws and the photo stays as it was.
        /// </summary>
        public static readonly DependencyProperty _corner = DependencyProperty.Register(
            "corner", typeof(string), typeof(UserControl1),
            new PropertyMetadata(string.Empty));

      
        public static readonly DependencyProperty _center = DependencyProperty.Register(
            "center", typeof(string), typeof(UserControl1),
            new PropertyMetadata(string.Empty));

        private string FolderPictureCache = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) +
                                            @"\BLOC\PictureCache\";


        public string lyncSource
        {
            get { return (string) GetValue(PlyncSource); }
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
        public string corner {
            get { return (string)GetValue(_corner); }
            set { SetValue(_corner, value); }
        }
        public string center
        {
            get { return (string) GetValue(_center); }
            set { SetValue(_center, value); }
        }
        public LyncClient lyncClient
        {
            get { return (LyncClient) GetValue(PlyncClient); }
            set { SetValue(PlyncClient, value); }
        }

        /// <summary>
        /// Public. Set by the URI callback and by Loaded, and read by subscribe and updateStatus;
        /// it stays null until a lookup succeeds.
        /// </summary>
        public Contact c;

        /// <summary>
        /// Held so subscribe can end the previous subscription on reload.
        /// </summary>
        private ContactSubscription cs;

        /// <summary>
        /// Badge images loaded from pack URIs in this assembly, one per presence group, plus a
        /// silhouette for contacts without a photo. Each control instance creates its own set.
        /// </summary>
        private BitmapImage iconLyncIn = new BitmapImage(new Uri("/Skype4bControls;component/Images/lyncin2.png", UriKind.RelativeOrAbsolute));
        private BitmapImage iconLyncBusy = new BitmapImage(new Uri("/Skype4bControls;component/Images/lyncbusy2.png", UriKind.RelativeOrAbsolute));
        private BitmapImage iconLyncDND = new BitmapImage(new Uri("/Skype4bControls;component/Images/lyncdnd.png", UriKind.RelativeOrAbsolute));
        private BitmapImage iconLyncAway = new BitmapImage(new Uri("/Skype4bControls;component/Images/lyncaway2.png", UriKind.RelativeOrAbsolute));
        private BitmapImage iconLyncOffline = new BitmapImage(new Uri("/Skype4bControls;component/Images/lyncoffline.png", UriKind.RelativeOrAbsolute));
        private BitmapImage iconLyncOOF = new BitmapImage(new Uri("/Skype4bControls;component/Images/lyncoof.png", UriKind.RelativeOrAbsolute));
        private BitmapImage iconSil = new BitmapImage(new Uri("/Skype4bControls;component/Images/sil.png", UriKind.RelativeOrAbsolute));

        /// <summary>
        /// Set on the UI thread in beginThread's posted step.
        /// </summary>
        private Dispatcher dispatcher;
        /// <summary>
        /// Asks the running client on each change; GetClient throws when the client is not running,
        /// and then the contact is left for Loaded to look up.
        /// </summary>
        public static void textChangedCallBack(DependencyObject property, DependencyPropertyChangedEventArgs args)
        {
            try
            {
                // Uses GetClient rather than the instance's lyncClient property.
                LyncClient lyncClient = LyncClient.GetClient();
                ((UserControl1)property).c = lyncClient.ContactManager.GetContactByUri((string)args.NewValue);
            }
            catch
            {

            }
        }


        /// <summary>
        /// Last photo decoded by updateStatus. beginThread shows it at once on a reload, so the
        /// earlier photo rather than the silhouette is visible until the new decode.
        /// </summary>
        private BitmapImage cacheImage;
        public UserControl1()
        {
            InitializeComponent();
           
        }
        /// <summary>
        /// Also run with null arguments by reloadStatus. Any exception, such as a non-numeric size
        /// or a second GetClient failure, ends it through the outer catch before beginThread is
        /// queued.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
          
            try
            {
                try
                {
                    if (lyncClient == null)
                    {
                        lyncClient = LyncClient.GetClient();
                    }
                }
                catch
                {
                    // One retry; if it throws too, the outer catch ends loading.
                    lyncClient  = LyncClient.GetClient();
                }
                try
                {
                    // An unknown URI leaves the previous contact in place.
                    c = lyncClient.ContactManager.GetContactByUri(lyncSource);
                }
                catch
                {

                }
                // The clip is a circle of radius corner centred at (corner, corner); for corner
                // "32" it is 64 across and touches the photo's left and top edges.
                EllipseGeometry ellipseClip = new EllipseGeometry();
                ellipseClip.RadiusX = Convert.ToDouble(corner);
                ellipseClip.RadiusY = Convert.ToDouble(corner);

                ellipseClip.Center = new System.Windows.Point(Convert.ToDouble(corner), Convert.ToDouble(corner));

                userPhoto.Clip = ellipseClip;
             

                userPhoto.Height = Convert.ToDouble(this.picHeight);
                userPhoto.Width = Convert.ToDouble(this.picWidth);

                // The control is 4 larger than the photo in each dimension, so picHeight "64"
                // gives a 68-high control.
                this.Height = Convert.ToDouble(this.picHeight) + 4;
                this.Width = Convert.ToDouble(this.picWidth) + 4;

                // An empty URI still gets the size and clip, but no subscription, badge or photo
                // update.
                if (string.IsNullOrEmpty(lyncSource))
                {
                    return;

                }
               
                // Background priority lets Loaded return and lets higher-priority layout work run
                // before beginThread.
                this.Dispatcher.BeginInvoke(DispatcherPriority.Background, (LoadDelegate) beginThread);
            
            }
            catch
            {

            }

        }

        delegate void LoadDelegate();
        /// <summary>
        /// Runs on the UI thread, and Parallel.Invoke blocks it until both actions end. Because the
        /// two run at the same time, updateStatus may read values the new subscription has not
        /// delivered yet. Exceptions from either action arrive wrapped together and are swallowed.
        /// </summary>
        private void beginThread()
        {
            try
            {
                Parallel.Invoke(() =>
                {
                    subscribe();
                },
                () =>
                {
                    updateStatus();
                });
            }
            catch
            {

            }

            // Task.Run only sends the next step back to the dispatcher at DataBind priority, so it
            // runs after beginThread returns. DataBind is above Background, so when updateStatus's
            // photo step is still pending this one runs first, and the photo then replaces its
            // placeholder.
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

                            dispatcher = Dispatcher.CurrentDispatcher;
                        

                        try
                        {
                            // The badge is a quarter of the photo height. A 64-high photo gets a
                            // 16-pixel badge clipped to radius 8, on a 20-pixel whitePhoto.
                            Double badgeSize = userPhoto.Height / 4;
                            Double badgeRadius = badgeSize / 2;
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
                        catch
                        {

                        }

                        // Subscribed after the first status pass; the handler is taken off first, so
                        // a reload adds no second one to the same contact.
                        c.ContactInformationChanged -= c_ContactInformationChanged;
                        c.ContactInformationChanged += c_ContactInformationChanged;
                    }
                    catch
                    {

                    }
                    
                }), DispatcherPriority.DataBind);

                


            });
            
         
        }

        /// <summary>
        /// Runs on the thread that raised the event. updateStatus reads availability there and
        /// queues only the image work on the UI dispatcher.
        /// </summary>
        void c_ContactInformationChanged(object sender, ContactInformationChangedEventArgs e)
        {
            try
            {
                updateStatus();
            }
            catch
            {

            }
        }
      
        private void updatePic(BitmapImage b)
        {
            try
            {
                userPhoto.Source = b;
            }
            catch
            {
                
            }
          
        }
        /// <summary>
        /// The subscription in cs is left running; subscribe ends it on the next load.
        /// </summary>
        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            // Loaded attaches the handler again when the control comes back.
            if (c != null) { c.ContactInformationChanged -= c_ContactInformationChanged; }
        }

        private void UserControl_Initialized(object sender, EventArgs e)
        {
           
        }
        /// <summary>
        /// The subscription is kept in a field so it is not dropped while this control is alive; a
        /// reload ends it and replaces it.
        /// </summary>
        private void subscribe()
        {
            try
            {
                if (cs != null) { cs.Unsubscribe(); }
                cs = lyncClient.ContactManager.CreateSubscription();
                cs.AddContact(c);
                List<ContactInformationType> forGetCI = new List<ContactInformationType>();
                //Add the contact information types you to retreive                

                forGetCI.Add(ContactInformationType.Availability);
                forGetCI.Add(ContactInformationType.ActivityId);
                forGetCI.Add(ContactInformationType.Department);
                forGetCI.Add(ContactInformationType.CurrentCalendarState);

                forGetCI.Add(ContactInformationType.Location);

                forGetCI.Add(ContactInformationType.DisplayName);
                forGetCI.Add(ContactInformationType.PrimaryEmailAddress);
                forGetCI.Add(ContactInformationType.Title);
                forGetCI.Add(ContactInformationType.EmailAddresses);
                forGetCI.Add(ContactInformationType.ContactEndpoints);
                forGetCI.Add(ContactInformationType.Company);
                forGetCI.Add(ContactInformationType.NextCalendarStateStartTime);
                forGetCI.Add(ContactInformationType.FirstName);
                forGetCI.Add(ContactInformationType.LastName);
                // Photo is requested here, so a changed picture raises the event and updateStatus
                // decodes it again.
                forGetCI.Add(ContactInformationType.Photo);

                // Fifteen types at the low refresh rate. A failure is swallowed, leaving only the
                // first updateStatus pass from beginThread.
                cs.Subscribe(ContactSubscriptionRefreshRate.Low, forGetCI);
            }
            catch
            {

            }
 
        }

        /// <summary>
        /// Has no outer try, so a null c or a failed availability read throws to the caller, where
        /// the change handler and beginThread swallow it.
        /// </summary>
        private void updateStatus()
        {

           
            {
                object availability = c.GetContactInformation(ContactInformationType.Availability);

                // Offline is the default. Any availability not matched below, and a null value
                // whose unboxing throws, show the offline icon.
                BitmapImage bmP = iconLyncOffline;
                try
                {
                    // The four groups don't overlap, so at most one of these ifs applies.
                    if ((ContactAvailability)availability == ContactAvailability.Away || (ContactAvailability)availability == ContactAvailability.TemporarilyAway || (ContactAvailability)availability == ContactAvailability.FreeIdle)
                    {
                        bmP = iconLyncAway;
                    }
                    if ((ContactAvailability)availability == ContactAvailability.Busy || (ContactAvailability)availability == ContactAvailability.BusyIdle)
                    {
                        bmP = iconLyncBusy;
                    }

                    if ((ContactAvailability)availability == ContactAvailability.Free)
                    {
                        bmP = iconLyncIn;
                    }

                    if ((ContactAvailability)availability == ContactAvailability.DoNotDisturb)
                    {
                        bmP = iconLyncDND;
                    }

                    try
                    {
                        // Compared as an exact, case-sensitive string; a match overrides whichever
                        // availability icon was chosen.
                        if ((string)c.GetContactInformation(ContactInformationType.ActivityId) == "Out of Office")
                        {
                            bmP = iconLyncOOF;
                        }
                    }
                    catch
                    {

                    }


                }
                catch
                {

                }

                try
                {
                    // The icon and photo are applied at Background priority on the UI dispatcher,
                    // with bmP captured as chosen above.
                    this.Dispatcher.BeginInvoke(new Action(() => {
                    try
                    {
                        statusPhoto.Source = bmP;
                    }
                        catch
                        {

                        }

                        // A fresh image is built every pass, decoded on the UI thread from the
                        // stream the client returns.
                        BitmapImage bigImage = new BitmapImage();
                        try
                        {
                            using (var photoStream = c.GetContactInformation(ContactInformationType.Photo) as
                                                               Stream)
                            {
                               
                                if (photoStream != null)
                                {
                                    // Decoded to a square of corner × 2 pixels, the diameter of
                                    // the clip; corner "32" gives 64 by 64.
                                    bigImage.DecodePixelHeight = Convert.ToInt32(corner) * 2;
                                    bigImage.DecodePixelWidth = Convert.ToInt32(corner) * 2;
                                    bigImage.BeginInit();
                                    // Decoded at EndInit, before the using block disposes the
                                    // stream.
                                    bigImage.CacheOption = BitmapCacheOption.OnLoad;
                                    bigImage.StreamSource = photoStream;
                                    bigImage.EndInit();
                                    // Kept so beginThread can show it on the next load.
                                    cacheImage = bigImage;
                                    if (userPhoto.Source != bigImage)
                                    {
                                        userPhoto.Source = bigImage;
                                    }
                                
                                }
                                else
                                {
                                    // A contact without a photo falls back to the silhouette.
                                    userPhoto.Source = iconSil;
                                }
                            }
                        }
                        catch
                        {

                        }
                    }), DispatcherPriority.Background);
                }
                catch
                {

                }

            }

        }

        /// <summary>
        /// Runs the whole Loaded sequence again with null arguments, which also resubscribes and
        /// attaches the event handler again.
        /// </summary>
        public void reloadStatus()
        {
            try
            {
                UserControl_Loaded(null, null);
            }
            catch
            {
            }
        }

    }
}
