/*
 * Builds the notification settings page in code. A full-size background image sits behind a padded
 * stack with a back-button header, a name label and a scrollable column of framed sections. Each
 * section has a bold title, a grid from CreateSettingGrid with one row per setting, and rows
 * filled by AddSetting: a title and detail label on the left and a toggle button on the right.
 * Click handlers are attached to most buttons as they are created.
 */
using Xamarin.Forms;

namespace WelraLin
{
    public partial class pg_settings_notf : ContentPage
    {
        /// <summary>
        /// Every setting is a trio of title label, detail label and button sharing one name stem,
        /// kept in fields so the page can reach them after InitializeComponent has built them.
        /// </summary>
        private Button btn_back;
        private Label lbl_title;
        private Label lbl_aracisim;
        private Label lbl_kontakacildi;
        private Label lbl_kontakacildi_detay;
        private Button btn_kontakacildi;
        private Label lbl_kontakkapandi;
        private Label lbl_kontakkapandi_detay;
        private Button btn_kontakkapandi;
        private Label lbl_hizasimi;
        private Label lbl_hizasimi_detay;
        private Button btn_hizasimi;
        private Label lbl_kontaksizhareket;
        private Label lbl_kontaksizhareket_detay;
        private Button btn_kontaksizhareket;
        private Label lbl_sarsinti;
        private Label lbl_sarsinti_detay;
        private Button btn_sarsinti;
        private Label lbl_alangiris;
        private Label lbl_alangiris_detay;
        private Button btn_alangiris;
        private Label lbl_alancikis;
        private Label lbl_alancikis_detay;
        private Button btn_alancikis;
        private Label lbl_batarya;
        private Label lbl_batarya_detay;
        private Button btn_batarya;
        private Label lbl_sicaklikalt;
        private Label lbl_sicaklikalt_detay;
        private Button btn_sicaklikalt;
        private Label lbl_sicaklikust;
        private Label lbl_sicaklikust_detay;
        private Button btn_sicaklikust;
        private Label lbl_uyelik;
        private Label lbl_uyelik_detay;
        private Button btn_uyelik;
        private Label lbl_sistem;
        private Label lbl_sistem_detay;
        private Button btn_sistem;

        /// <summary>
        /// Must run before any control field is read, since each field stays null until it is
        /// assigned here. The two colour keys must exist in the application resources, or the
        /// resource indexer throws.
        /// </summary>
        private void InitializeComponent()
        {
            SetValue(Xamarin.Forms.PlatformConfiguration.iOSSpecific.Page.UseSafeAreaProperty, true);
            BackgroundColor = (Color)Application.Current.Resources["ColorStandart"];
            var textColorOnBackground = (Color)Application.Current.Resources["TextColor_OnBackGround"];

            var rootLayout = new RelativeLayout();

            var backgroundImage = new Image
            {
                Source = ImageSource.FromFile("image_background.png"),
                Aspect = Aspect.AspectFill
            };
            rootLayout.Children.Add(backgroundImage,
                widthConstraint: Constraint.RelativeToParent(parent => parent.Width),
                heightConstraint: Constraint.RelativeToParent(parent => parent.Height));

            var mainLayout = new StackLayout { Padding = new Thickness(10) };

            var headerLayout = new StackLayout { Orientation = StackOrientation.Horizontal };
            btn_back = new Button
            {
                StyleId = "btn_back",
                WidthRequest = 50,
                Text = "«",
                FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Button)),
                FontAttributes = FontAttributes.Bold
            };
            btn_back.Clicked += Btn_back_Clicked;
            headerLayout.Children.Add(btn_back);
            lbl_title = new Label
            {
                StyleId = "lbl_title",
                Text = "Bildirim Ayarları",
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
                FontAttributes = FontAttributes.Bold,
                VerticalOptions = LayoutOptions.Center,
                TextColor = textColorOnBackground
            };
            headerLayout.Children.Add(lbl_title);
            mainLayout.Children.Add(headerLayout);

            var vehicleLayout = new StackLayout();
            lbl_aracisim = new Label
            {
                StyleId = "lbl_aracisim",
                Text = "ARAC ISMI",
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
                FontAttributes = FontAttributes.Bold,
                VerticalOptions = LayoutOptions.Center,
                TextColor = textColorOnBackground
            };
            vehicleLayout.Children.Add(lbl_aracisim);
            mainLayout.Children.Add(vehicleLayout);

            var sectionsLayout = new StackLayout { Padding = new Thickness(1) };

            // Ignition
            var ignitionSection = new StackLayout();
            ignitionSection.Children.Add(CreateSectionTitle("Kontak Bildirimleri"));
            var ignitionGrid = CreateSettingGrid(2);
            lbl_kontakacildi = new Label { StyleId = "lbl_kontakacildi", Text = "Kontak Açıldı", VerticalOptions = LayoutOptions.Center };
            lbl_kontakacildi_detay = CreateDetailLabel("lbl_kontakacildi_detay");
            btn_kontakacildi = CreateToggleButton("btn_kontakacildi");
            btn_kontakacildi.Clicked += Btn_kontakacildi_Clicked;
            AddSetting(ignitionGrid, 0, lbl_kontakacildi, lbl_kontakacildi_detay, btn_kontakacildi);
            lbl_kontakkapandi = new Label { StyleId = "lbl_kontakkapandi", Text = "Kontak Kapandı", VerticalOptions = LayoutOptions.Center };
            lbl_kontakkapandi_detay = CreateDetailLabel("lbl_kontakkapandi_detay");
            btn_kontakkapandi = CreateToggleButton("btn_kontakkapandi");
            btn_kontakkapandi.Clicked += Btn_kontakkapandi_Clicked;
            AddSetting(ignitionGrid, 1, lbl_kontakkapandi, lbl_kontakkapandi_detay, btn_kontakkapandi);
            ignitionSection.Children.Add(ignitionGrid);
            sectionsLayout.Children.Add(new Frame { Content = ignitionSection });

            // Speed
            var speedSection = new StackLayout();
            speedSection.Children.Add(CreateSectionTitle("Hız Bildirimleri"));
            var speedGrid = CreateSettingGrid(1);
            speedGrid.RowSpacing = 15;
            lbl_hizasimi = new Label { StyleId = "lbl_hizasimi", Text = "Hız Sınırı Aşımı" };
            lbl_hizasimi_detay = CreateDetailLabel("lbl_hizasimi_detay");
            btn_hizasimi = CreateToggleButton("btn_hizasimi");
            btn_hizasimi.Clicked += Btn_hizasimi_Clicked;
            AddSetting(speedGrid, 0, lbl_hizasimi, lbl_hizasimi_detay, btn_hizasimi);
            speedSection.Children.Add(speedGrid);
            sectionsLayout.Children.Add(new Frame { Content = speedSection });

            // Security
            var securitySection = new StackLayout();
            securitySection.Children.Add(CreateSectionTitle("Güvenlik Bildirimleri"));
            var securityGrid = CreateSettingGrid(4);
            lbl_kontaksizhareket = new Label { StyleId = "lbl_kontaksizhareket", Text = "Kontaksız Hareket" };
            lbl_kontaksizhareket_detay = CreateDetailLabel("lbl_kontaksizhareket_detay");
            btn_kontaksizhareket = CreateToggleButton("btn_kontaksizhareket");
            btn_kontaksizhareket.Clicked += Btn_kontaksizhareket_Clicked;
            AddSetting(securityGrid, 0, lbl_kontaksizhareket, lbl_kontaksizhareket_detay, btn_kontaksizhareket);
            lbl_sarsinti = new Label { StyleId = "lbl_sarsinti", Text = "Sarsıntı" };
            lbl_sarsinti_detay = CreateDetailLabel("lbl_sarsinti_detay");
            btn_sarsinti = CreateToggleButton("btn_sarsinti");
            btn_sarsinti.Clicked += Btn_sarsinti_Clicked;
            AddSetting(securityGrid, 1, lbl_sarsinti, lbl_sarsinti_detay, btn_sarsinti);
            lbl_alangiris = new Label { StyleId = "lbl_alangiris", Text = "Güvenli Alan Giriş" };
            lbl_alangiris_detay = CreateDetailLabel("lbl_alangiris_detay");
            btn_alangiris = CreateToggleButton("btn_alangiris");
            btn_alangiris.Clicked += Btn_alangiris_Clicked;
            AddSetting(securityGrid, 2, lbl_alangiris, lbl_alangiris_detay, btn_alangiris);
            lbl_alancikis = new Label { StyleId = "lbl_alancikis", Text = "Güvenli Alan Çıkış" };
            lbl_alancikis_detay = CreateDetailLabel("lbl_alancikis_detay");
            btn_alancikis = CreateToggleButton("btn_alancikis");
            btn_alancikis.Clicked += Btn_alancikis_Clicked;
            AddSetting(securityGrid, 3, lbl_alancikis, lbl_alancikis_detay, btn_alancikis);
            securitySection.Children.Add(securityGrid);
            securitySection.Children.Add(CreateNote("* Sarsıntı bildirimi için dahili gyroscope içeren cihazlar kullanılmalıdır"));
            securitySection.Children.Add(CreateNote("* Güvenli alan giriş/çıkış bildirimi için Güvenli Alan Ayarları yapılmalıdır"));
            sectionsLayout.Children.Add(new Frame { Content = securitySection });

            // Battery
            var batterySection = new StackLayout();
            batterySection.Children.Add(CreateSectionTitle("Batarya Bildirimleri"));
            var batteryGrid = CreateSettingGrid(1);
            batteryGrid.RowSpacing = 15;
            lbl_batarya = new Label { StyleId = "lbl_batarya", Text = "Kritik veya Tam Dolu Batarya" };
            lbl_batarya_detay = CreateDetailLabel("lbl_batarya_detay");
            btn_batarya = CreateToggleButton("btn_batarya");
            btn_batarya.Clicked += Btn_batarya_Clicked;
            AddSetting(batteryGrid, 0, lbl_batarya, lbl_batarya_detay, btn_batarya);
            batterySection.Children.Add(batteryGrid);
            batterySection.Children.Add(CreateNote("* Dahili batarya bulundurmayan (harici güç kaynağından beslenen) cihazlar batarya bildirimi üretmezler"));
            sectionsLayout.Children.Add(new Frame { Content = batterySection });

            // Temperature
            var temperatureSection = new StackLayout();
            temperatureSection.Children.Add(CreateSectionTitle("Sıcaklık Bildirimleri"));
            var temperatureGrid = CreateSettingGrid(2);
            temperatureGrid.RowSpacing = 15;
            lbl_sicaklikalt = new Label { StyleId = "lbl_sicaklikalt", Text = "En Düşük Sıcaklık Altı" };
            lbl_sicaklikalt_detay = CreateDetailLabel("lbl_sicaklikalt_detay");
            btn_sicaklikalt = CreateToggleButton("btn_sicaklikalt");
            btn_sicaklikalt.Clicked += Btn_sicaklikalt_Clicked;
            AddSetting(temperatureGrid, 0, lbl_sicaklikalt, lbl_sicaklikalt_detay, btn_sicaklikalt);
            lbl_sicaklikust = new Label { StyleId = "lbl_sicaklikust", Text = "En Yüksek Sıcaklık Üstü" };
            lbl_sicaklikust_detay = CreateDetailLabel("lbl_sicaklikust_detay");
            btn_sicaklikust = CreateToggleButton("btn_sicaklikust");
            btn_sicaklikust.Clicked += Btn_sicaklikust_Clicked;
            AddSetting(temperatureGrid, 1, lbl_sicaklikust, lbl_sicaklikust_detay, btn_sicaklikust);
            temperatureSection.Children.Add(temperatureGrid);
            temperatureSection.Children.Add(CreateNote("* Sıcaklık bildirimi için harici dijital sıcaklık sensörü entegre edilmelidir"));
            sectionsLayout.Children.Add(new Frame { Content = temperatureSection });

            // Other
            var otherSection = new StackLayout();
            otherSection.Children.Add(CreateSectionTitle("Diğer Bildirimler"));
            var otherGrid = CreateSettingGrid(2);
            otherGrid.RowSpacing = 15;
            lbl_uyelik = new Label { StyleId = "lbl_uyelik", Text = "Üyelik Duyuruları" };
            lbl_uyelik_detay = CreateDetailLabel("lbl_uyelik_detay");
            btn_uyelik = CreateToggleButton("btn_uyelik");
            AddSetting(otherGrid, 0, lbl_uyelik, lbl_uyelik_detay, btn_uyelik);
            lbl_sistem = new Label { StyleId = "lbl_sistem", Text = "Sistem Duyuruları" };
            lbl_sistem_detay = CreateDetailLabel("lbl_sistem_detay");
            btn_sistem = CreateToggleButton("btn_sistem");
            AddSetting(otherGrid, 1, lbl_sistem, lbl_sistem_detay, btn_sistem);
            otherSection.Children.Add(otherGrid);
            sectionsLayout.Children.Add(new Frame { Content = otherSection });

            mainLayout.Children.Add(new ScrollView { Content = sectionsLayout });

            rootLayout.Children.Add(mainLayout,
                widthConstraint: Constraint.RelativeToParent(parent => parent.Width),
                heightConstraint: Constraint.RelativeToParent(parent => parent.Height));

            Content = rootLayout;
        }

        /// <summary>
        /// The bottom margin of 5 keeps the section title off the grid below it.
        /// </summary>
        private static Label CreateSectionTitle(string text)
        {
            return new Label
            {
                Text = text,
                FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)),
                FontAttributes = FontAttributes.Bold,
                Margin = new Thickness(0, 0, 0, 5)
            };
        }

        private static Label CreateNote(string text)
        {
            return new Label
            {
                Text = text,
                FontSize = Device.GetNamedSize(NamedSize.Micro, typeof(Label)),
                TextColor = Color.DarkGray,
                FontAttributes = FontAttributes.Italic
            };
        }

        /// <summary>
        /// Starts with the same "Kapalı" text as CreateToggleButton, so each row begins with
        /// matching detail and button text.
        /// </summary>
        private static Label CreateDetailLabel(string styleId)
        {
            return new Label
            {
                StyleId = styleId,
                Text = "Kapalı",
                TextColor = Color.DarkGray,
                VerticalOptions = LayoutOptions.Center,
                FontSize = Device.GetNamedSize(NamedSize.Micro, typeof(Label))
            };
        }

        private static Button CreateToggleButton(string styleId)
        {
            return new Button { StyleId = styleId, Text = "Kapalı" };
        }

        /// <summary>
        /// rowCount should equal the number of AddSetting calls for the grid. For example, the
        /// security grid asks for 4 rows and fills rows 0 to 3. Auto rows size to their tallest
        /// child. Column 0 takes the remaining width and column 1 is fixed at 80 units for the
        /// button.
        /// </summary>
        private static Grid CreateSettingGrid(int rowCount)
        {
            var grid = new Grid();
            for (int i = 0; i < rowCount; i++)
            {
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            }
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(80) });
            return grid;
        }

        /// <summary>
        /// The title and detail are stacked with zero spacing so they read as one block in column
        /// 0, beside the button in column 1 of the same row.
        /// </summary>
        private static void AddSetting(Grid grid, int row, Label title, Label detail, Button button)
        {
            var textLayout = new StackLayout { Spacing = 0 };
            textLayout.Children.Add(title);
            textLayout.Children.Add(detail);
            Grid.SetColumn(textLayout, 0);
            Grid.SetRow(textLayout, row);
            grid.Children.Add(textLayout);

            Grid.SetColumn(button, 1);
            Grid.SetRow(button, row);
            grid.Children.Add(button);
        }
    }
}
