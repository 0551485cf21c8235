/*
 * Edits the lighting of a device with four ports, each with centre, frame and over zones stored as
 * the In, Ou and Al lights of a note, with port 0 standing for all ports. The first time the
 * control becomes visible, the note from hid.FileReadUser is pushed into the controls through
 * Get_NoteSetUI, SetHubPort, SetCircle and SetEffectAndColors. User actions pass through SetXxx
 * methods and the integer-coded Set_UiState, which keep the Before* fields and control visibility
 * in step. SetApply packs those fields and six swatches into a command and a colour buffer, sends
 * them through hid, and Set_Note_UiToHid saves the same bytes in the note.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using GallaRo;
using SELLANOR.Class;
using SELLANOR.Lang;
using SELLANOR.Themes;
using static SELLANOR.Class.ColorRGB;

namespace SELLANOR.Page.AeolusP2
{
    /// <summary>
    /// AeolusP2Light.xaml 的互動邏輯
    /// </summary>


    public partial class AeolusP2Light : UserControl
    {
        /// <summary>
        /// Host window, taken from Application.Current.Properties["winmain"] in the constructor and
        /// fetched again in Button_Click_Quantity if it is still null.
        /// </summary>
        private Main winmain;
        /// <summary>
        /// Device object passed to the constructor: it supplies the note, receives the packets
        /// built by SetApply, saves the note for Set_Note_UiToHid and calls back into
        /// HookHidBkData.
        /// </summary>
        private HIDB534II hid;
        /// <summary>
        /// Profile note that every restore reads and Set_Note_UiToHid writes; Get_HidNote replaces
        /// the reference with a fresh hid.FileReadUser result, and later reads go to that new
        /// object.
        /// </summary>
        private HIDB534II.Note n;


        /// <summary>
        /// Public callback type and field that outside code can set; the callback takes a page
        /// string and an int.
        /// </summary>
        public delegate void HookPage2Main(string pidpage, int me);
        public HookPage2Main hookPage2Main;

        /// <summary>
        /// True until the control first becomes visible; Visible loads the note into the controls
        /// once and clears it, and SetApply sends nothing while it is true.
        /// </summary>
        private bool Init_AeolusP2Light = true;
        /// <summary>
        /// Bucket mode of the colour editor: when true, clicking a swatch paints the editor colour
        /// into it and slider or colour-block changes leave the current swatch alone; when false,
        /// clicking a swatch loads its colour into the editor.
        /// </summary>
        private bool ColorBucket = false;
        /// <summary>
        /// Raised by SetToColor2 while it moves the H, S and V sliders, so the slider ValueChanged
        /// handlers skip their recalculation and do not feed the converted value back into the
        /// colour.
        /// </summary>
        private bool HSV_BoolLock = false;
        /// <summary>
        /// Scratch values the slider handlers use to turn Color2H, Color2S and Color2V into an RGB
        /// colour.
        /// </summary>
        private HSV hsv;
        private RGB rgb;

        /// <summary>
        /// Current editor colour: Color2H is in slider units, Color2S and Color2V run from 0 to 100
        /// and start at 100, and the handlers divide the last two by 100 before HSVToRGB.
        /// </summary>
        private double Color2H;
        private double Color2S = 100;
        private double Color2V = 100;

        /// <summary>
        /// Zone-and-port codes for the zone last loaded on each port, built as zone * 16 + port;
        /// for example 0x23 is the over zone (2) on port 3 and 0x10 is the frame zone on port 0.
        /// SetCircle and Get_NoteSetUI set them.
        /// </summary>
        public byte LightPort0 = 0;
        public byte LightPort1 = 0;
        public byte LightPort2 = 0;
        public byte LightPort3 = 0;
        public byte LightPort4 = 0;

        /// <summary>
        /// Per-port quantity, default 3, loaded from the note by Get_NoteSetUI and changed by
        /// HookQuantity; SetApply puts it in the high nibble of byte 6, so a quantity of 16 gives
        /// 256 and Convert.ToByte throws OverflowException.
        /// </summary>
        public byte Ud_Quantity_1 = 3;
        public byte Ud_Quantity_2 = 3;
        public byte Ud_Quantity_3 = 3;
        public byte Ud_Quantity_4 = 3;

        //page控制項狀態
        private byte BeforePort = 0; 

        /// <summary>
        /// Selected zone: 0 centre (In light, CirCent), 1 frame (Ou light, CirFram), 2 over (Al
        /// light, CirOver); it starts at 2 and is set by Set_UiState cases 20 to 22.
        /// </summary>
        private byte BeforeCircle = 2;
        /// <summary>
        /// Index of the selected effect button, 0 to 8, matching the EfTy and child position of the
        /// icons built by Set_EffectsList; Set_UiState cases 30 to 38 set it and EfUIToHid maps it
        /// to a device code.
        /// </summary>
        private int BeforeUiEf = 0;

        /// <summary>
        /// Merge flag in device form, 0 or 3, carried in the low nibble of byte 6 by SetApply;
        /// merge on with quantity 3 gives 0x33.
        /// </summary>
        private byte BeforeMerge = 0;
        /// <summary>
        /// Set by Set_UiState cases 14 and 15, but SetApply overwrites it from CheckBox_Rainbow
        /// before use, so the checkbox decides the effect code.
        /// </summary>
        private bool BeforeRainbowPattern = false;
        /// <summary>
        /// Pending brightness, speed, direction and mode as shown by the controls; SetApply reads
        /// them, and restores set them through SetBrightness, SetSpeed, SetDir and SetMode.
        /// </summary>
        private byte BeforeBri = 0;
        private byte BeforeSpe = 0;
        private byte BeforeDir = 0;
        private byte BeforeMode = 0;

        //讀檔設定
        private int Init_EfBtn = 0;
        /// <summary>
        /// These Init_* fields are outputs of Get_HidNo_ToTxt, which resets and sets them for one
        /// effect code; SetEffectAndColors reads them to restore the rainbow checkbox, its lock,
        /// the direction, the mode and the effect button.
        /// </summary>
        private bool Init_Rainbow = false;
        private bool Init_RainbowLook = false;
        /// <summary>
        /// Raised while stored values are pushed into the controls so SetApply sends nothing; it
        /// starts true and is lowered at the end of both Get_NoteSetUI and SetEffectAndColors.
        /// </summary>
        private bool Init_SetFw_Off = true;
        private int Ch_Merge = 0;
        private bool Init_Merge = false;
        private int Ch_Direction = 0;
        private int Init_Direction = 0;
        /// <summary>
        /// Drum mode to restore, 1 or 2; Get_HidNo_ToTxt sets 2 only for code 19.
        /// </summary>
        private int Init_Mode = 1;
        private bool SetFwLock = false;
        private byte UIPort = 0;
        /// <summary>
        /// Swatch the colour editor works on, updated by RadioButtonColor_Checked; until a swatch
        /// is checked it is a new instance that is not one of the six swatches.
        /// </summary>
        private RadioButtonColor Now_radioButtonColor = new RadioButtonColor();
        private RadioButtonColor Old_radioButtonColor = new RadioButtonColor();
        /// <summary>
        /// Colour block last clicked; SetToColor2 unchecks it on every call.
        /// </summary>
        private RadioButtonColorBlock radioButtonColorBlock = new RadioButtonColorBlock();
        /// <summary>
        /// Effect labels read once at construction for the icons of Set_EffectsList;
        /// Get_HidNo_ToTxt, Set_UiState and HandleLanguageChange look the resources up again, so
        /// they follow a language change while these fields keep their first values.
        /// </summary>
        public  string StrStatictText = (string)Application.Current.FindResource("StrAeolusStatic");
        public string StrBreathing = (string)Application.Current.FindResource("StrAeolusBreathing");
        public string StrHeartbeat = (string)Application.Current.FindResource("StrAeolusHearbeat");
        public string StrSpectrum = (string)Application.Current.FindResource("StrAeolusSpectrum");
        public string StrRainbow = (string)Application.Current.FindResource("StrAeolusRainbow");
        public string StrFlow = (string)Application.Current.FindResource("StrAeolusFlow");
        public string StrNeon = (string)Application.Current.FindResource("StrAeolusNeon");
        public string StrMeteor = (string)Application.Current.FindResource("StrAeolusMeteor");
        public string StrDrum = (string)Application.Current.FindResource("StrAeolusDrum");

        /// <summary>
        /// Rebuilds the effect grid with nine icons whose EfTy equals their position, 0 to 8;
        /// SetEffect and Set_UiState case 12 index Children by effect number and
        /// HandleLanguageChange switches on EfTy, so order and numbers must stay in step with
        /// Set_UiState cases 30 to 38 and EfUIToHid.
        /// </summary>
        void Set_EffectsList()
        {
            UniformGrid_Effects.Children.Clear();

            Set_Effects(StrStatictText, "SVG-Stact", 0);

            Set_Effects(StrBreathing, "SVG-Breathing", 1);

            Set_Effects(StrHeartbeat, "SVG-Heartbeat", 2);

            Set_Effects(StrSpectrum, "SVG-Spectrum", 3);

            Set_Effects(StrRainbow, "SVG-Rainbow", 4);

            Set_Effects(StrFlow, "SVG-Flow", 5);

            Set_Effects(StrNeon, "SVG-ColorfulNeon", 6);

            Set_Effects(StrMeteor, "SVG-Meteor", 7);

            Set_Effects(StrDrum, "SVG-Drum", 8);
        }

        /// <summary>
        /// Creates one effect icon from a label, a geometry resource key and an effect number;
        /// FindResource throws if the key is not found.
        /// </summary>
        void Set_Effects(string Note, string Svg, int T)
        {
            LockImgIcon icon = new LockImgIcon
            {
                Note = Note,
                SVGDataIcon = (System.Windows.Media.Geometry)this.FindResource(Svg),
                EfTy = T
            };
            // All icons share LockImgIcon_Ef, which reads EfTy back from the sender.
            icon.Click += LockImgIcon_Ef;
            UniformGrid_Effects.Children.Add(icon);
        }

        /// <summary>
        /// Stores the device, subscribes to device callbacks and language changes, reads the note
        /// and builds the effect grid; the controls are filled from the note only later, in
        /// Visible.
        /// </summary>
        public AeolusP2Light(HIDB534II hIDB534II)
        {
           
            InitializeComponent();
            hid = hIDB534II;
            hid.hookHidBkData += HookHidBkData;
            // Properties returns null for a missing key, so winmain can be null here;
            // Button_Click_Quantity checks again before use.
            winmain = (Main)Application.Current.Properties["winmain"];
            Get_HidNote();
            ChangeInfoClick.OnLanguageChange += HandleLanguageChange;
            Set_EffectsList();
        }

        private void UserControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            Console.WriteLine("{0}: AeolusP2Light: VisibleChanged {1} -> {2}", OEMManager.Current.APP_NAME, (bool)e.OldValue, (bool)e.NewValue);

            // IsVisibleChanged carries booleans in OldValue and NewValue, so the casts hold.
            if ((bool)e.NewValue)
            {
                Visible();
            }
            else
            {
                Invisible();
            }
        }

        /// <summary>
        /// Loads the note and fills the controls from it on the first visible change only; later
        /// visibility changes keep whatever the user has set.
        /// </summary>
        void Visible()
        {
            if (Init_AeolusP2Light)
            {
                // Reads the note again, so the restore uses the file as it stands at first display
                // rather than at construction.
                Get_HidNote();
                Get_NoteSetUI();
                Init_AeolusP2Light = false;
            }
        }

        void Invisible()
        {
        }

        /// <summary>
        /// Replaces n with the profile returned by hid.FileReadUser; callers follow it with
        /// Get_NoteSetUI when the controls must reflect the new note.
        /// </summary>
        void Get_HidNote()
        {
            n = hid.FileReadUser();
        }

        /// <summary>
        /// Device callback: only Fw 0x2A is handled, and it re-enables the three controls SetApply
        /// disabled before sending; the four arrays are not read here.
        /// </summary>
        public void HookHidBkData(int Fw, byte[] SetF, byte[] SetB, byte[] BkF, byte[] BkB)
        {
            if (Fw == 0x2A)
            {
                // Blocks the calling thread for 100 ms before the controls are enabled.
                System.Threading.Thread.Sleep(100);
                LineApply.IsEnabled = true;
                LineCan.IsEnabled = true;
                LineDef.IsEnabled = true;
            }
        }

        /// <summary>
        /// Calls winmain.ToolPage(0), fetching the host window first if the constructor did not
        /// find one.
        /// </summary>
        private void Button_Click_Quantity(object sender, RoutedEventArgs e)
        {
            if (winmain == null)
            {
                winmain = (Main)Application.Current.Properties["winmain"];
            }
            winmain.ToolPage(0);
        }

        /// <summary>
        /// Takes a new quantity for port 1 to 4; if it differs from the stored one it is written to
        /// the field and the note, then SetApply sends. SetApply builds its packet for BeforePort,
        /// so the new value is used in that packet only when BeforePort is that port or 0; if
        /// SetApply returns early, the change stays in memory until the next save.
        /// </summary>
        public void HookQuantity(int port, byte quantity)
        {
            // Both sides of & are evaluated; an unchanged quantity or a port outside 1 to 4
            // matches no branch and sends nothing.
            if (port == 1 & Ud_Quantity_1 != quantity)
            {
                n.QuantityPort1 = Ud_Quantity_1 = quantity;
                SetApply();
            }

            if (port == 2 & Ud_Quantity_2 != quantity)
            {
                n.QuantityPort2 = Ud_Quantity_2 = quantity;
                SetApply();
            }

            if (port == 3 & Ud_Quantity_3 != quantity)
            {
                n.QuantityPort3 = Ud_Quantity_3 = quantity;
                SetApply();
            }

            if (port == 4 & Ud_Quantity_4 != quantity)
            {
                n.QuantityPort4 = Ud_Quantity_4 = quantity;
                SetApply();
            }
        }

        /// <summary>
        /// Click handler: the checkbox already shows the new state, so view -1 skips writing it
        /// back.
        /// </summary>
        private void CheckBox_Click_MBSync(object sender, RoutedEventArgs e)
        {
            SetMBSync(((CheckBox)sender).IsChecked.GetValueOrDefault(), -1);
        }
        /// <summary>
        /// Sets MB sync on or off through Set_UiState 10 or 11, which show or hide the sync borders
        /// and end in SetApply; view 0 or more also sets CheckBox_MBSync, as restores need.
        /// </summary>
        public void SetMBSync(bool b, int view = -1)
        {
            if (view > -1)
            {
                CheckBox_MBSync.IsChecked = (b);
            }
            // Case 11 also re-selects BeforePort through SetHubPort, reloading that port's stored
            // zone and effect before sending.
            Set_UiState(b ? 10 : 11);
        }


        /// <summary>
        /// Port radio buttons carry 0 to 4 in Tag; 0 is the all-ports button.
        /// </summary>
        private void RadioButton_Click_HubPort(object sender, RoutedEventArgs e)
        {
            var custs = Convert.ToInt32(((RadioButton)sender).Tag);
            SetHubPort(custs, -1);
        }

        /// <summary>
        /// Selects port i, 0 for all or 1 to 4: view 0 or more checks the matching radio button,
        /// Set_UiState(i) stores BeforePort and redraws the port lines, and NoteToUI_HubBtn reloads
        /// the zone stored for that port, which restores its effect, colours and sliders.
        /// </summary>
        public void SetHubPort(int i, int view = -1)
        {
            if (view > -1)
            {
                if (i == 0)
                {
                    RadioButton_HubAll.IsChecked = true;
                }
                if (i == 1)
                {
                    RadioButton_Hub1.IsChecked = true;
                }
                if (i == 2)
                {
                    RadioButton_Hub2.IsChecked = true;
                }
                if (i == 3)
                {
                    RadioButton_Hub3.IsChecked = true;
                }
                if (i == 4)
                {
                    RadioButton_Hub4.IsChecked = true;
                }
            }

            // Must run before NoteToUI_HubBtn, because SetCircle picks the light to load from
            // BeforePort, which this call sets.
            Set_UiState(i);
            NoteToUI_HubBtn(i);
        }

        /// <summary>
        /// Maps the stored zone code of port i back to a zone and restores it with SetCircle(zone,
        /// 0): the high nibble is the zone and the low nibble the port, so for port 2 a value of
        /// 0x12 selects zone 1, the frame. A code matching none of the three values for that port
        /// changes nothing.
        /// </summary>
        public void NoteToUI_HubBtn(int i)
        {
            Console.WriteLine("-001--NoteToUI_HubBtn----{0}----", i);

            if (i == 0)
            {
                if (n.LightPort0 == 0x20)
                {
                    SetCircle(2, 0);
                }

                if (n.LightPort0 == 0x10)
                {
                    SetCircle(1, 0);
                }

                if (n.LightPort0 == 0x0)
                {
                    SetCircle(0, 0);
                }
            }

            if (i == 1)
            {
                if (n.LightPort1 == 0x21)
                {
                    SetCircle(2, 0);
                }

                if (n.LightPort1 == 0x11)
                {
                    SetCircle(1, 0);
                }

                if (n.LightPort1 == 0x1)
                {
                    SetCircle(0, 0);
                }
            }

            if (i == 2)
            {
                if (n.LightPort2 == 0x22)
                {
                    SetCircle(2, 0);
                }
                if (n.LightPort2 == 0x12)
                {
                    SetCircle(1, 0);
                }
                if (n.LightPort2 == 0x2)
                {
                    SetCircle(0, 0);
                }
            }

            if (i == 3)
            {
                if (n.LightPort3 == 0x23)
                {
                    SetCircle(2, 0);
                }

                if (n.LightPort3 == 0x13)
                {
                    SetCircle(1, 0);
                }

                if (n.LightPort3 == 0x3)
                {
                    SetCircle(0, 0);
                }
            }

            if (i == 4)
            {
                if (n.LightPort4 == 0x24)
                {
                    SetCircle(2, 0);
                }
                if (n.LightPort4 == 0x14)
                {
                    SetCircle(1, 0);
                }

                if (n.LightPort4 == 0x4)
                {
                    SetCircle(0, 0);
                }
            }
        }

        /// <summary>
        /// Zone buttons carry 0, 1 or 2 in Tag.
        /// </summary>
        private void LockImgIcon_Click_Circle(object sender, RoutedEventArgs e)
        {
            var custs = Convert.ToInt32(((LockImgIcon)sender).Tag);
            SetCircle(custs, -1);
        }

        /// <summary>
        /// Selects zone i (0 centre, 1 frame, 2 over) on BeforePort: view 0 or more checks the zone
        /// button, the port labels are refreshed, the stored light for that port and zone is pushed
        /// into the controls, and the matching LightPort field becomes zone * 16 + port.
        /// </summary>
        public void SetCircle(int i, int view = -1)
        {
            if (view > -1)
            {
                if (i == 0)
                {
                    CirCent.IsChecked = true;
                }

                if (i == 1)
                {
                    CirFram.IsChecked = true;
                }

                if (i == 2)
                {
                    CirOver.IsChecked = true;
                }
            }

            // Set_UiState(20 + i) sets BeforeCircle before the branches below read it.
            Set_UiState(20 + i);


            // Refreshes the centre, frame and over labels of ports 1 to 4 from the note; each
            // Get_HidNo_ToTxt call also overwrites the Init_* fields, which SetEffectAndColors
            // resets for its own light below.
            Set_HubPort_Data(1, Get_HidNo_ToTxt(n.lightIn1.Ef[3]), Get_HidNo_ToTxt(n.lightOu1.Ef[3]), Get_HidNo_ToTxt(n.lightAl1.Ef[3]));
            Set_HubPort_Data(2, Get_HidNo_ToTxt(n.lightIn2.Ef[3]), Get_HidNo_ToTxt(n.lightOu2.Ef[3]), Get_HidNo_ToTxt(n.lightAl2.Ef[3]));
            Set_HubPort_Data(3, Get_HidNo_ToTxt(n.lightIn3.Ef[3]), Get_HidNo_ToTxt(n.lightOu3.Ef[3]), Get_HidNo_ToTxt(n.lightAl3.Ef[3]));
            Set_HubPort_Data(4, Get_HidNo_ToTxt(n.lightIn4.Ef[3]), Get_HidNo_ToTxt(n.lightOu4.Ef[3]), Get_HidNo_ToTxt(n.lightAl4.Ef[3]));

            Console.WriteLine("-002---SetCircle----{0}-{1}--", BeforePort, i);

            // Ports 1 to 4 load the In, Ou or Al light of that port for zone 0, 1 or 2; for
            // example BeforePort 1 with i 2 loads lightAl1 and sets LightPort1 to 0x21.
            if (BeforePort == 1)
            {
                if (i == 0)
                {
                    SetEffectAndColors(n.lightIn1);
                    Print_Light(n.lightIn1);
                    LightPort1 = 0x1;
                }

                if (i == 1)
                {
                    SetEffectAndColors(n.lightOu1);
                    Print_Light(n.lightOu1);
                    LightPort1 = 0x11;
                }

                if (i == 2)
                {
                    SetEffectAndColors(n.lightAl1);
                    Print_Light(n.lightAl1);
                    LightPort1 = 0x21;
                }
            }

            if (BeforePort == 2)
            {
                if (i == 0)
                {
                    SetEffectAndColors(n.lightIn2);
                    Print_Light(n.lightIn2);
                    LightPort2 = 0x2;
                }
                if (i == 1)
                {
                    SetEffectAndColors(n.lightOu2);
                    Print_Light(n.lightOu2);
                    LightPort2 = 0x12;
                }
                if (i == 2)
                {
                    SetEffectAndColors(n.lightAl2);
                    Print_Light(n.lightAl2);
                    LightPort2 = 0x22;
                }
            }

            if (BeforePort == 3)
            {
                if (i == 0)
                {
                    SetEffectAndColors(n.lightIn3);
                    Print_Light(n.lightIn3);
                    LightPort3 = 0x3;
                }
                if (i == 1)
                {
                    SetEffectAndColors(n.lightOu3);
                    Print_Light(n.lightOu3);
                    LightPort3 = 0x13;
                }

                if (i == 2)
                {
                    SetEffectAndColors(n.lightAl3);
                    Print_Light(n.lightAl3);
                    LightPort3 = 0x23;
                }
            }

            if (BeforePort == 4)
            {
                if (i == 0)
                {
                    SetEffectAndColors(n.lightIn4);
                    Print_Light(n.lightIn4);
                    LightPort4 = 0x4;
                }
                if (i == 1)
                {
                    SetEffectAndColors(n.lightOu4);
                    Print_Light(n.lightOu4);
                    LightPort4 = 0x14;
                }

                if (i == 2)
                {
                    SetEffectAndColors(n.lightAl4);
                    Print_Light(n.lightAl4);
                    LightPort4 = 0x24;
                }
            }

            // All ports: the port 0 lights are loaded and all five LightPort fields get zone * 16
            // + port, so 0x10 to 0x14 for the frame.
            if (BeforePort == 0)
            {
                // Writes the port 0 labels into all four port displays, replacing the per-port
                // labels set above.
                Set_HubPort_Data(0, Get_HidNo_ToTxt(n.lightIn0.Ef[3]), Get_HidNo_ToTxt(n.lightOu0.Ef[3]), Get_HidNo_ToTxt(n.lightAl0.Ef[3]));
                if (i == 0)
                {
                    SetEffectAndColors(n.lightIn0);
                    Print_Light(n.lightIn0);
                    LightPort0 = 0x0; 
                    LightPort1 = 0x1; 
                    LightPort2 = 0x2; 
                    LightPort3 = 0x3;
                    LightPort4 = 0x4;
                }
                if (i == 1)
                {
                    SetEffectAndColors(n.lightOu0);
                    Print_Light(n.lightOu0);
                    LightPort0 = 0x10;
                    LightPort1 = 0x11;
                    LightPort2 = 0x12;
                    LightPort3 = 0x13;
                    LightPort4 = 0x14;
                }
                if (i == 2)
                {
                    SetEffectAndColors(n.lightAl0);
                    Print_Light(n.lightAl0);
                    LightPort0 = 0x20;
                    LightPort1 = 0x21;
                    LightPort2 = 0x22;
                    LightPort3 = 0x23;
                    LightPort4 = 0x24;
                }
            }
        }

        /// <summary>
        /// Click handler for the merge checkbox; the checkbox already shows the new state.
        /// </summary>
        private void CheckBox_Click_Merge(object sender, RoutedEventArgs e)
        {
            SetMerge(((CheckBox)sender).IsChecked.GetValueOrDefault(), -1);
        }

        /// <summary>
        /// Clicking the merge overlay leaves merge and also unchecks CheckBox_Merge.
        /// </summary>
        private void GridMerge_Click(object sender, RoutedEventArgs e)
        {
            SetMerge(false, 0);
        }

        /// <summary>
        /// Turns merge on or off through Set_UiState 12 or 13, then sets CheckBox_Merge only for
        /// restores (view 0 or more); for clicks the box already shows the value.
        /// </summary>
        public void SetMerge(bool b, int view = -1)
        {
            Set_UiState(b ? 12 : 13);
            if (view == -1)
            {
                return;
            }
            CheckBox_Merge.IsChecked = (b);
        }

        /// <summary>
        /// Effect icons report their effect number through EfTy, not Tag.
        /// </summary>
        private void LockImgIcon_Ef(object sender, RoutedEventArgs e)
        {
            int custs = ((LockImgIcon)sender).EfTy;
            SetEffect(custs, -1);
        }

        /// <summary>
        /// Selects effect i: a number at or beyond the icon count returns before any change; view 0
        /// or more also checks the icon, and Set_UiState(30 + i) stores BeforeUiEf, writes the
        /// label and sets which controls show.
        /// </summary>
        public void SetEffect(int i, int view = -1)
        {
            var children = UniformGrid_Effects.Children;
            int count = children.Count;
            if (i >= count)
            {
                return;
            }
            if (view > -1)
            {
                ((LockImgIcon)UniformGrid_Effects.Children[i]).IsChecked = true;
            }
            Set_UiState(30 + i);
        }

        /// <summary>
        /// Pushes one stored light into the controls without sending: byte 3 of Ef is the effect
        /// code, byte 4 brightness, byte 5 direction in the high nibble and speed in the low
        /// nibble, byte 6 merge in the low nibble, and EfBuf holds six RGB colours from offset 1. A
        /// caller that raised Init_SetFw_Off itself, such as Get_NoteSetUI, finds it lowered after
        /// this returns.
        /// </summary>
        void SetEffectAndColors(HIDB534II.Light light)
        {
            // Init_SetFw_Off is raised for the whole restore, so the SetMerge and
            // SetRainbowPattern calls below cannot trigger SetApply through Set_UiState. It is
            // cleared at the end.
            Init_SetFw_Off = true;

            byte[] Co = light.EfBuf;
            byte[] Fw = light.Ef;

            int Bri = Convert.ToInt32(Fw[4]);
            // Example: byte 5 = 0x25 gives direction 2 and speed 5.
            int DirAndSpeed = Fw[5];
            int Dir = Convert.ToInt32(DirAndSpeed >> 4);
            int Spe = Convert.ToInt32(DirAndSpeed & 0xF);
            int EfAndMerge = Fw[6];
            // Only the low nibble is merge; the high nibble holds the quantity, so 0x33 is
            // quantity 3 with merge on.
            int Merge = EfAndMerge & 0xF;
            // Called for its side effect: it resets and sets the Init_* fields for this light's
            // effect code, replacing values left by the label refreshes in SetCircle; the returned
            // label is discarded.
            Get_HidNo_ToTxt(Fw[3]);
            // Merge follows the stored nibble rather than the code, so this replaces the
            // Init_Merge that Get_HidNo_ToTxt set; only the value 3 counts as merged.
            Init_Merge = Merge == 3 ? true : false;
            // SetMerge runs Set_UiState 12 or 13: case 12 locks the port, zone and effect
            // controls, and case 13 unlocks them and redraws the current port and effect.
            SetMerge(Init_Merge, 0);

            Console.WriteLine("-003---SetEffectAndColors-----{0}-{1}-", Merge, BeforeUiEf);

            // Colour k sits at offsets 3k - 2 to 3k, so the sixth colour is at 16, 17 and 18, the
            // same layout SetApply writes; alpha is set to 0xFF.
            int p = 1;
            RadioButtonColor1_1.Background = new SolidColorBrush(System.Windows.Media.Color.FromArgb(0xFF, Co[p], Co[p + 1], Co[p + 2]));
            p = 4;
            RadioButtonColor1_2.Background = new SolidColorBrush(System.Windows.Media.Color.FromArgb(0xFF, Co[p], Co[p + 1], Co[p + 2]));
            p = 7;
            RadioButtonColor1_3.Background = new SolidColorBrush(System.Windows.Media.Color.FromArgb(0xFF, Co[p], Co[p + 1], Co[p + 2]));
            p = 10;
            RadioButtonColor1_4.Background = new SolidColorBrush(System.Windows.Media.Color.FromArgb(0xFF, Co[p], Co[p + 1], Co[p + 2]));
            p = 13;
            RadioButtonColor1_5.Background = new SolidColorBrush(System.Windows.Media.Color.FromArgb(0xFF, Co[p], Co[p + 1], Co[p + 2]));
            p = 16;
            RadioButtonColor1_6.Background = new SolidColorBrush(System.Windows.Media.Color.FromArgb(0xFF, Co[p], Co[p + 1], Co[p + 2]));

            // When merged, Set_UiState 12 has already forced the rainbow pattern on, so the stored
            // rainbow flag is applied only to unmerged lights.
            if (Init_Merge == false)
            {

                SetRainbowPattern(Init_Rainbow, 0);
            }

            // Codes that set Init_RainbowLook get the rainbow panel and colour lock disabled; all
            // others have them enabled again.
            if (Init_RainbowLook)
            {
                StackPanelRainbow.IsEnabled = false;
                CheckBox_ColorLock.IsEnabled = false;
            }
            else
            {
                StackPanelRainbow.IsEnabled = true;
                CheckBox_ColorLock.IsEnabled = true;
            }

            // View 0 moves the sliders as well; SetBrightness and SetSpeed detach their
            // ValueChanged handlers while doing so.
            SetBrightness(Bri, 0);
            SetSpeed(Spe, 0);
            // For code 6 with byte 5 = 0x14, direction 1 is restored through Init_Direction here.
            if (Ch_Direction == 1)
            {
                Init_Direction = Dir;
            }

            SetDir(Init_Direction, 0);

            // Init_Mode is 1 except for code 19; SetMode with view 0 checks RadioButton_Mode1 or
            // RadioButton_Mode2.
            SetMode(Init_Mode, 0);

            // The effect is selected last, because Set_UiState for effects 30 and up resets the
            // visibility of the rainbow, speed, direction and colour controls. It also takes the
            // flags that Get_HidNo_ToTxt set through the Set_HubPort_Data calls made earlier.
            SetEffect(Init_EfBtn, 0);


            Console.WriteLine("Ef[3] {0}, Init_EfBtn  {1}", Fw[3], Init_EfBtn);
            Console.WriteLine("Ch_Merge {0}, Me {1} Init_Merge {2}", Ch_Merge, Merge, Init_Merge);


            Init_SetFw_Off = false;

        }

        /// <summary>
        /// Click handler; the checkbox already shows its new state.
        /// </summary>
        private void CheckBox_Click_RainbowPattern(object sender, RoutedEventArgs e)
        {
            SetRainbowPattern(((CheckBox)sender).IsChecked.GetValueOrDefault(), -1);
        }

        /// <summary>
        /// Clicking the colour lock turns the rainbow pattern off and also unchecks
        /// CheckBox_Rainbow.
        /// </summary>
        private void CheckBox_ColorLock_Click(object sender, RoutedEventArgs e)
        {
            SetRainbowPattern(false, 0);
        }

        /// <summary>
        /// Set_UiState 14 or 15 records the pattern and calls RainP_toDir, which sets
        /// CheckBox_Rainbow itself; setting IsChecked in code raises no Click, so
        /// CheckBox_Click_RainbowPattern is not re-entered.
        /// </summary>
        public void SetRainbowPattern(bool b, int view = -1)
        {
            Set_UiState(b ? 14 : 15);
            if (view == -1)
            {
                return;
            }
            CheckBox_Rainbow.IsChecked = (b);
        }

        /// <summary>
        /// Records the swatch the editor works on; RadioButtonColor_Click and SetToColor2 modes 2
        /// to 4 read it.
        /// </summary>
        private void RadioButtonColor_Checked(object sender, RoutedEventArgs e)
        {
            Now_radioButtonColor = (RadioButtonColor)sender;
        }

        /// <summary>
        /// In bucket mode the editor colour is painted into the swatch; otherwise the swatch colour
        /// is loaded into the editor. Nothing is sent until Apply.
        /// </summary>
        private void RadioButtonColor_Click(object sender, RoutedEventArgs e)
        {
            if (this.ColorBucket == true)
            {
                SetToColor2(2, (SolidColorBrush)Now_radioButtonColor.Background);
            }
            else
            {
                SetToColor2(1, (SolidColorBrush)Now_radioButtonColor.Background);
            }
        }

        /// <summary>
        /// Resets the six swatches to fixed colours without sending or changing the note; SetApply
        /// picks them up on the next send.
        /// </summary>
        private void Button_ClickColorDefault(object sender, RoutedEventArgs e)
        {
            RadioButtonColor1_1.Background = (SolidColorBrush)new BrushConverter().ConvertFromString("#FF0000");
            RadioButtonColor1_2.Background = (SolidColorBrush)new BrushConverter().ConvertFromString("#FF5700");
            RadioButtonColor1_3.Background = (SolidColorBrush)new BrushConverter().ConvertFromString("#FFFF00");
            RadioButtonColor1_4.Background = (SolidColorBrush)new BrushConverter().ConvertFromString("#80FF00");
            RadioButtonColor1_5.Background = (SolidColorBrush)new BrushConverter().ConvertFromString("#00FFFF");
            RadioButtonColor1_6.Background = (SolidColorBrush)new BrushConverter().ConvertFromString("#0000FF");
        }

        /// <summary>
        /// Moves a colour between editor and swatches by mode i: 1 loads SC into the sliders and
        /// preview, 2 copies the preview colour into the current swatch and ignores SC, 3 does what
        /// 1 does and also paints the current swatch outside bucket mode, and 4 sets the preview
        /// and, outside bucket mode, the current swatch without moving the sliders.
        /// </summary>
        public void SetToColor2(int i, SolidColorBrush SC, bool b = false)
        {
            // Unchecks the colour block last clicked, on every call.
            radioButtonColorBlock.IsChecked = false;
            // Held for the whole call so the slider handlers ignore the values set below.
            HSV_BoolLock = true;
            if (i == 1)
            {
                HSV value = RGBToHSV(new RGB(SC.Color.R, SC.Color.G, SC.Color.B));
                this.Slider_Color2.Value = value.H;
                this.Slider_Color3_H.Value = value.H;
                // RGBToHSV gives S and V from 0 to 1, scaled here to the 0 to 100 slider range;
                // for example S 0.4 sets the slider to 40 and Grid_S opacity to 0.6.
                this.Slider_Color3_S.Value = value.S * 100;
                this.Slider_Color3_V.Value = value.V * 100;
                this.Border_Color2.Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(SC.Color.R, SC.Color.G, SC.Color.B));
                this.CheckBox_Color2.Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(SC.Color.R, SC.Color.G, SC.Color.B));
                Grid_S.Opacity = 1 - value.S;
                Grid_V.Opacity = 1 - value.V;
                Color2H = value.H;
                Color2S = value.S * 100;
                Color2V = value.V * 100;
            }
            if (i == 2)
            {
                // Reads the preview border, which modes 1, 3 and 4 keep equal to the editor
                // colour.
                SolidColorBrush SC2 = (SolidColorBrush)this.Border_Color2.Background;
                byte V0 = SC2.Color.R;
                byte V1 = SC2.Color.G;
                byte V2 = SC2.Color.B;
                Now_radioButtonColor.Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(V0, V1, V2));

            }
            if (i == 3)
            {
                HSV value = RGBToHSV(new RGB(SC.Color.R, SC.Color.G, SC.Color.B));
                this.Slider_Color2.Value = value.H;
                this.Slider_Color3_H.Value = value.H;
                this.Slider_Color3_S.Value = value.S * 100;
                this.Slider_Color3_V.Value = value.V * 100;
                this.Border_Color2.Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(SC.Color.R, SC.Color.G, SC.Color.B));
                this.CheckBox_Color2.Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(SC.Color.R, SC.Color.G, SC.Color.B));
                Grid_S.Opacity = 1 - value.S;
                Grid_V.Opacity = 1 - value.V;
                Color2H = value.H;
                Color2S = value.S * 100;
                Color2V = value.V * 100;
                Console.WriteLine("value H {0} S {1} V {2}", value.H, value.S, value.V);
                Console.WriteLine("Grid_S {0} Grid_V {1} ", 1 - value.S / 100.0, value.V / 100.0);

                byte V0 = SC.Color.R;
                byte V1 = SC.Color.G;
                byte V2 = SC.Color.B;
                // In bucket mode the clicked block only loads the editor; the colour reaches a
                // swatch when one is clicked.
                if (ColorBucket == false)
                {
                    Now_radioButtonColor.Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(V0, V1, V2));
                }

            }
            if (i == 4)
            {
                this.Border_Color2.Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(SC.Color.R, SC.Color.G, SC.Color.B));
                this.CheckBox_Color2.Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(SC.Color.R, SC.Color.G, SC.Color.B));
                byte V0 = SC.Color.R;
                byte V1 = SC.Color.G;
                byte V2 = SC.Color.B;
                if (ColorBucket == false)
                {
                    Now_radioButtonColor.Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(V0, V1, V2));
                }
            }
            // Released here, so a later slider change recalculates the colour again.
            HSV_BoolLock = false;
        }

        /// <summary>
        /// Switches bucket mode from the checkbox and shades the colour-block border to show it.
        /// </summary>
        private void CheckBoxIconBucket_ClickColorBucket(object sender, RoutedEventArgs e)
        {
            ColorBucket = ((CheckBox)sender).IsChecked.GetValueOrDefault();
            if (this.ColorBucket == true)
            {
                ColorBlock_Border.Background = (SolidColorBrush)new BrushConverter().ConvertFromString("#242422");

            }
            else
            {
                ColorBlock_Border.Background = (SolidColorBrush)new BrushConverter().ConvertFromString("#0C0C0C");
            }
        }

        /// <summary>
        /// Hue slider: combines the new hue with the stored S and V divided by 100, converts to
        /// RGB, mirrors the hue to Slider_Color2 and shows the colour through SetToColor2 mode 4.
        /// Skipped while HSV_BoolLock is raised.
        /// </summary>
        private async void Slider_Color3_H_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (HSV_BoolLock == false)
            {
                Color2H = ((Slider)sender).Value;
                hsv = new HSV(Color2H, Color2S / 100, Color2V / 100);
                rgb = HSVToRGB(hsv);
                this.Slider_Color2.Value = Color2H;
                this.TextBlock_Color3_H_ValueChanged.Text = Color2H.ToString("0");
                SetToColor2(4, new SolidColorBrush(System.Windows.Media.Color.FromRgb(rgb.R, rgb.G, rgb.B)));

                await Task.Delay(100);
            }
        }

        /// <summary>
        /// Saturation slider, same path as the hue handler; Grid_S opacity becomes 1 - S/100, so 25
        /// gives 0.75.
        /// </summary>
        private async void Slider_Color3_S_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (HSV_BoolLock == false)
            {
                Color2S = ((Slider)sender).Value;
                hsv = new HSV(Color2H, Color2S / 100, Color2V / 100);
                rgb = HSVToRGB(hsv);
                Grid_S.Opacity = 1 - Color2S / 100.0;
                // Skips the text while the TextBlock field is still null.
                if (this.TextBlock_Color3_S_ValueChanged != null)
                {
                    this.TextBlock_Color3_S_ValueChanged.Text = Color2S.ToString("0");
                }
                SetToColor2(4, new SolidColorBrush(System.Windows.Media.Color.FromRgb(rgb.R, rgb.G, rgb.B)));

                await Task.Delay(100);
            }
        }

        /// <summary>
        /// Value slider, same path as the hue handler, with Grid_V opacity 1 - V/100.
        /// </summary>
        private async void Slider_Color3_V_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (HSV_BoolLock == false)
            {
                Color2V = ((Slider)sender).Value;
                hsv = new HSV(Color2H, Color2S / 100, Color2V / 100);
                rgb = HSVToRGB(hsv);
                Grid_V.Opacity = 1 - Color2V / 100.0;
                if (this.TextBlock_Color3_V_ValueChanged != null)
                {
                    this.TextBlock_Color3_V_ValueChanged.Text = Color2V.ToString("0");
                }
                this.SetToColor2(4, new SolidColorBrush(System.Windows.Media.Color.FromRgb(rgb.R, rgb.G, rgb.B)));
                await Task.Delay(100);
            }
        }

        /// <summary>
        /// A colour block loads its background into the editor and, outside bucket mode, into the
        /// current swatch through SetToColor2 mode 3.
        /// </summary>
        private void RadioButton_ClickColorBlock(object sender, RoutedEventArgs e)
        {
            radioButtonColorBlock = (RadioButtonColorBlock)sender;
            SolidColorBrush SC = (SolidColorBrush)radioButtonColorBlock.Background;
            SetToColor2(3, SC);
        }

        /// <summary>
        /// User slider change: view -1 records the value only.
        /// </summary>
        private void Slider_Brightness_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            SetBrightness(((Slider)sender).Value);
        }

        /// <summary>
        /// Stores the brightness for SetApply; Convert.ToByte rounds the double to the nearest
        /// integer, halves to even, and throws outside 0 to 255. For restores the handler is
        /// detached while the slider moves, so the change does not come back through
        /// Slider_Brightness_ValueChanged.
        /// </summary>
        public void SetBrightness(double i, int view = -1)
        {
            BeforeBri = Convert.ToByte(i);
            if (view == -1)
            {
                return;
            }
            Slider_Brightness.ValueChanged -= Slider_Brightness_ValueChanged;
            Slider_Brightness.Value = (i);
            Slider_Brightness.ValueChanged += Slider_Brightness_ValueChanged;
        }

        private void Slider_Speed_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            SetSpeed(((Slider)sender).Value);
        }

        /// <summary>
        /// Same as SetBrightness for speed; SetApply packs it into the low nibble of byte 5, so a
        /// speed above 15 carries into the direction nibble, for example direction 1 and speed 16
        /// give 0x20.
        /// </summary>
        public void SetSpeed(double i, int view = -1)
        {
            BeforeSpe = Convert.ToByte(i);
            if (view == -1)
            {
                return;
            }

            Slider_Speed.ValueChanged -= Slider_Speed_ValueChanged;
            Slider_Speed.Value = (i);
            Slider_Speed.ValueChanged += Slider_Speed_ValueChanged;
        }

        /// <summary>
        /// Direction buttons carry 0, 1 or 2 in Tag.
        /// </summary>
        private void Button_Dir_Click(object sender, RoutedEventArgs e)
        {
            var custs = Convert.ToInt32(((RadioButton)sender).Tag);
            SetDir(custs, -1);
        }

        /// <summary>
        /// Records direction 0, 1 or 2 (DirR, DirL, DirM) and, for restores, checks the matching
        /// button; SetApply sends it in the high nibble of byte 5 and treats only 2 as the
        /// direction flag for breathing and heartbeat.
        /// </summary>
        public void SetDir(int i, int view = -1)
        {
            if (view > -1)
            {
                if (i == 0)
                {
                    Button_DirR.IsChecked = true;
                }
                if (i == 1)
                {
                    Button_DirL.IsChecked = true;
                }
                if (i == 2)
                {
                    Button_DirM.IsChecked = true;
                }
            }

            BeforeDir = Convert.ToByte(i);
        }

        private void RadioButton_Click_Mode(object sender, RoutedEventArgs e)
        {
            var custs = Convert.ToInt32(((RadioButton)sender).Tag);
            SetMode(custs, -1);
        }

        /// <summary>
        /// Records drum mode 1 or 2, read by EfUIToHid only for the drum effect; for restores it
        /// checks the matching button, and other values check none.
        /// </summary>
        public void SetMode(int i, int view = -1)
        {
            BeforeMode = Convert.ToByte(i);
            if (view == -1)
            {
                return;
            }
            if (i == 1)
            {
                RadioButton_Mode1.IsChecked = true;
            }
            if (i == 2)
            {
                RadioButton_Mode2.IsChecked = true;
            }
        }

        /// <summary>
        /// Sends the current controls to the device and saves them in the note.
        /// </summary>
        private void Button_Click_Apply(object sender, RoutedEventArgs e)
        {
            SetApply();
        }

        /// <summary>
        /// Builds and sends the lighting packet from the Before* fields, the checkboxes and the six
        /// swatches, then mirrors it into the note through Set_Note_UiToHid. MB sync sends a
        /// command with zero effect bytes; a single port sends byte 6 = quantity * 16 + merge and
        /// byte 7 = zone * 16 + port; all ports sends the raw merge and zone and passes the four
        /// quantities to USB_42HALL.
        /// </summary>
        public void SetApply()
        {

            // Nothing is sent before the first visible load reads the profile, and nothing is sent
            // while SetEffectAndColors or Get_NoteSetUI is pushing stored values into the controls.
            // Without these checks, every control set during a restore would send a packet to the
            // device.
            if (Init_AeolusP2Light)
            {
                return;
            }

            if (Init_SetFw_Off)
            {
                return;
            }
            // Disabled until HookHidBkData is called with Fw 0x2A, so these three controls cannot
            // be used while a send is pending.
            LineApply.IsEnabled = false;
            LineCan.IsEnabled = false;
            LineDef.IsEnabled = false;

            // 65-byte colour buffer: index 0 stays 0, the swatches fill 1 to 18 as R, G, B each,
            // and bytes 19 and 22 are set to 0xFF below; the rest stay 0.
            byte[] Co = new byte[65];
            bool MB = CheckBox_MBSync.IsChecked.GetValueOrDefault();
            // Merge is true only when BeforeMerge is 3. Set_UiState case 12 sets BeforeMerge to 3,
            // and case 13 sets it back to 0.
            bool Merge = BeforeMerge == 3 ? true : false;
            // Refreshed from the checkbox, so the rainbow decision follows the control, including
            // when an effect case of Set_UiState checked it in code.
            BeforeRainbowPattern = CheckBox_Rainbow.IsChecked.GetValueOrDefault();

            System.Windows.Media.Color C1 = ((SolidColorBrush)RadioButtonColor1_1.Background).Color;
            System.Windows.Media.Color C2 = ((SolidColorBrush)RadioButtonColor1_2.Background).Color;
            System.Windows.Media.Color C3 = ((SolidColorBrush)RadioButtonColor1_3.Background).Color;
            System.Windows.Media.Color C4 = ((SolidColorBrush)RadioButtonColor1_4.Background).Color;
            System.Windows.Media.Color C5 = ((SolidColorBrush)RadioButtonColor1_5.Background).Color;
            System.Windows.Media.Color C6 = ((SolidColorBrush)RadioButtonColor1_6.Background).Color;
            int p = 1;
            Co[p] = C1.R;
            Co[p + 1] = C1.G;
            Co[p + 2] = C1.B;
            p = 4;
            Co[p] = C2.R;
            Co[p + 1] = C2.G;
            Co[p + 2] = C2.B;
            p = 7;
            Co[p] = C3.R;
            Co[p + 1] = C3.G;
            Co[p + 2] = C3.B;
            p = 10;
            Co[p] = C4.R;
            Co[p + 1] = C4.G;
            Co[p + 2] = C4.B;
            p = 13;
            Co[p] = C5.R;
            Co[p + 1] = C5.G;
            Co[p + 2] = C5.B;
            p = 16;
            Co[p] = C6.R;
            Co[p + 1] = C6.G;
            Co[p + 2] = C6.B;

            p = 19;
            Co[p] = 0xFF;

            p = 22;
            Co[p] = 0xFF;

            // Direction 2 and drum mode 2 are the only values of these two that change the effect
            // code.
            bool Dir = BeforeDir == 2;
            bool Mode = BeforeMode == 2;
            // Computed after Merge, BeforeRainbowPattern, Dir and Mode are set, because the local
            // function reads those variables.
            byte Ef = EfUIToHid();

            // Maps the effect button plus merge, rainbow, direction and mode to the device code,
            // mirroring the switch in Get_HidNo_ToTxt. A combination no branch covers leaves En at
            // 0, for example spectrum with rainbow off or breathing merged without rainbow.
            byte EfUIToHid()
            {
                byte En = 0;
                switch (BeforeUiEf)
                {
                    // Static: 0 plain, 1 with rainbow, 2 rainbow merged.
                    case 0:
                        if (Merge == false & BeforeRainbowPattern == false)
                        {
                            En = 0;                               //靜態
                        }

                        if (Merge == false & BeforeRainbowPattern == true)
                        {
                            En = 1;                                //靜態爆彩
                        }

                        if (Merge == true & BeforeRainbowPattern == true)
                        {
                            En = 2;                                 //靜態爆彩合併
                        }
                        break;

                    // Breathing: rainbow gives 4, or 5 when merged; without rainbow, direction 2
                    // gives 3 and any other direction 6, so SetDir(2) is what selects code 3.
                    case 1:
                        if (Merge == false & BeforeRainbowPattern == false & Dir == true)
                        {
                            En = 3;                                //全彩呼吸
                        }

                        if (Merge == false & BeforeRainbowPattern == true)
                        {
                            En = 4;                                 //全彩呼吸爆彩
                        }

                        if (Merge == true & BeforeRainbowPattern == true)
                        {
                            En = 5;                                 //全彩呼吸爆彩合併
                        }

                        if (Merge == false & BeforeRainbowPattern == false & Dir == false)
                        {
                            En = 6;                           //全彩呼吸DirSpe
                        }

                        break;

                    // Heartbeat follows the breathing pattern shifted by 4: 7, 8, 9 and 10.
                    case 2:
                        if (Merge == false & BeforeRainbowPattern == false & Dir == true)
                        {
                            En = 7;                               //全彩心跳
                        }

                        if (Merge == false & BeforeRainbowPattern == true)
                        {
                            En = 8;                                  // 全彩心跳爆彩
                        }

                        if (Merge == true & BeforeRainbowPattern == true)
                        {
                            En = 9;                                 //全彩心跳爆彩合併
                        }

                        if (Merge == false & BeforeRainbowPattern == false & Dir == false)
                        {
                            En = 10;                         //全彩心跳DirSpe
                        }

                        break;

                    // Spectrum has codes only with rainbow on, 11 or 12 when merged; Set_UiState
                    // 33 checks CheckBox_Rainbow for this.
                    case 3:
                        if (Merge == false & BeforeRainbowPattern == true)
                        {
                            En = 11;                                  // 全彩光譜
                        }

                        if (Merge == true & BeforeRainbowPattern == true)
                        {
                            En = 12;                                    // 全彩光譜合併
                        }

                        break;

                    // Effects 4 to 7 map to fixed codes 13, 15, 16 and 17 whatever merge or
                    // rainbow say; no branch produces 14.
                    case 4:                                     //全彩循環
                        En = 13;
                        break;

               
                    case 5:
                        En = 15;
                        break;

                    case 6:
                        En = 16;
                        break;

                    case 7:                                     //流星
                        En = 17;
                        break;

                    // Drum: mode 2 gives 19, anything else 18.
                    case 8:                                     //散射打鼓
                        if (Mode == false)
                        {
                            En = 18;
                        }
                        if (Mode == true)
                        {
                            En = 19;
                        }
                        break;
                }
                Console.WriteLine("Merge {0}, BeforeRainbowPattern {1}, Dir {2}", Merge, BeforeRainbowPattern, Dir);
                Console.WriteLine("Bk {0}", En);
                return En;
            }

            byte En_Qua;
            byte EfDir;
            byte SetF_Mb;
            // Direction high nibble, speed low: direction 1 and speed 5 give 0x15.
            EfDir = Convert.ToByte((BeforeDir * 16) + BeforeSpe);

            // SetF_Mb is used only in the single-port packet, so this default of 3 for BeforePort
            // 0 does not reach the device.
            En_Qua = 0x3;
            if (BeforePort == 1)
            {
                En_Qua = Ud_Quantity_1;
            }
            if (BeforePort == 2)
            {
                En_Qua = Ud_Quantity_2;
            }
            if (BeforePort == 3)
            {
                En_Qua = Ud_Quantity_3;
            }
            if (BeforePort == 4)
            {
                En_Qua = Ud_Quantity_4;
            }

            // Quantity high nibble, merge low: quantity 3 with merge on gives 0x33; quantities
            // above 15 overflow Convert.ToByte.
            SetF_Mb = Convert.ToByte((En_Qua * 16) + BeforeMerge);

            Console.WriteLine("SetApply ----------------------");
            Console.WriteLine("SetApply --{0}--{1}------------------", MB, BeforePort);

            // MB sync sends only the command header and colours, and the note records mode 0
            // without replacing any light.
            if (MB)
            {
                hid.USB_42H(new byte[] { 0x0, 0x42, 0x0, 0, 0x0, 0x0, 0x0, 0x00, 0x0 }, Co);
                Set_Note_UiToHid(new byte[] { 0x0, 0x42, 0x0, 0, 0x0, 0x0, 0x0, 0x00, 0x0 }, Co, 0);
            }
            else
            {

                if (BeforePort != 0)
                {
                    // Zone high nibble, port low: over zone on port 3 gives 0x23, the code
                    // NoteToUI_HubBtn later reads back from LightPort3.
                    byte BeforeCircle_1 = Convert.ToByte((BeforeCircle * 16) + BeforePort);
                    hid.USB_42H(new byte[] { 0x0, 0x42, 0x1, Ef, BeforeBri, EfDir, SetF_Mb, BeforeCircle_1, 0x00 }, Co);
                    Set_Note_UiToHid(new byte[] { 0x0, 0x42, 0x1, Ef, BeforeBri, EfDir, SetF_Mb, BeforeCircle_1, 0x00 }, Co, 1);

                }
                else
                {
                    // All ports: byte 6 holds only the merge value and byte 7 only the zone;
                    // Set_Note_UiToHid rebuilds the per-port bytes from these.
                    hid.USB_42HALL(new byte[] { 0x0, 0x42, 0x1, Ef, BeforeBri, EfDir, BeforeMerge, BeforeCircle, 0x00 }, Co,Ud_Quantity_1, Ud_Quantity_2, Ud_Quantity_3, Ud_Quantity_4);
                    Set_Note_UiToHid(new byte[] { 0x0, 0x42, 0x1, Ef, BeforeBri, EfDir, BeforeMerge, BeforeCircle, 0x00 }, Co, 2);
                }
            }
        }

        /// <summary>
        /// Writes the packet just sent into the note and saves the file: mod 0 stores only the
        /// mode, port and merge state, mod 1 stores the light of BeforePort and BeforeCircle, and
        /// mod 2 spreads the all-ports packet over port 0 and ports 1 to 4.
        /// </summary>
        public void Set_Note_UiToHid(byte[] Fw, byte[] Co, int mod)
        {
            byte LightMode = 0;
            byte LightPort = BeforePort;


            // Mode 0 is MB sync, 1 all ports, 2 one port; Get_NoteSetUI reads these back to choose
            // how to restore.
            if (CheckBox_MBSync.IsChecked.GetValueOrDefault() )
            {
                LightMode = 0;
            }
            else
            {
                LightMode = Convert.ToByte(BeforePort == 0 ? 0x1 : 0x2);
            }



            n.Now_LightMode = LightMode;
            n.Now_LightPort = LightPort;
            // Now_Marge comes from CheckBox_Merge as 3 or 0; Set_UiState 13 checks it to decide
            // whether leaving merge is sent.
            n.Now_Marge = Convert.ToByte(CheckBox_Merge.IsChecked.GetValueOrDefault() ? 0x3 : 0x0);

            // Single port: LightPortN takes byte 7 (zone * 16 + port) and only the light of the
            // selected zone is replaced; the other two zones of that port keep their stored
            // lights.
            if (mod == 1)           //端口不為0
            {
                //單端口1
                if (BeforePort == 1)
                {
                    n.LightPort1 = Fw[7];
                    if (BeforeCircle == 0)
                    {
                        n.lightIn1 = new HIDB534II.Light { Ef = Fw, EfBuf = Co };
                    }
                    if (BeforeCircle == 1)
                    {
                        n.lightOu1 = new HIDB534II.Light { Ef = Fw, EfBuf = Co };
                    }
                    if (BeforeCircle == 2)
                    {
                        n.lightAl1 = new HIDB534II.Light { Ef = Fw, EfBuf = Co };
                    }
                }
                //單端口2
                if (BeforePort == 2)
                {
                    n.LightPort2 = Fw[7];
                    if (BeforeCircle == 0)
                    {
                        n.lightIn2 = new HIDB534II.Light { Ef = Fw, EfBuf = Co };
                    }
                    if (BeforeCircle == 1)
                    {
                        n.lightOu2 = new HIDB534II.Light { Ef = Fw, EfBuf = Co };
                    }
                    if (BeforeCircle == 2)
                    {
                        n.lightAl2 = new HIDB534II.Light { Ef = Fw, EfBuf = Co };
                    }
                }
                //單端口3
                if (BeforePort == 3)
                {
                    n.LightPort3 = Fw[7];
                    if (BeforeCircle == 0)
                    {
                        n.lightIn3 = new HIDB534II.Light { Ef = Fw, EfBuf = Co };
                    }
                    if (BeforeCircle == 1)
                    {
                        n.lightOu3 = new HIDB534II.Light { Ef = Fw, EfBuf = Co };
                    }
                    if (BeforeCircle == 2)
                    {
                        n.lightAl3 = new HIDB534II.Light { Ef = Fw, EfBuf = Co };
                    }
                }

                //單端口4
                if (BeforePort == 4)
                {
                    n.LightPort4 = Fw[7];
                    if (BeforeCircle == 0)
                    {
                        n.lightIn4 = new HIDB534II.Light { Ef = Fw, EfBuf = Co };
                    }
                    if (BeforeCircle == 1)
                    {
                        n.lightOu4 = new HIDB534II.Light { Ef = Fw, EfBuf = Co };
                    }
                    if (BeforeCircle == 2)
                    {

                        n.lightAl4 = new HIDB534II.Light { Ef = Fw, EfBuf = Co };
                    }
                }
            }

            if (mod == 2)   //端口為 0 -----------------------------------
            {
                // CQ is the raw merge value, and CI turns the raw zone into high-nibble form, so
                // zone 1 gives 0x10.
                byte CQ = Fw[6];
                byte CI = Convert.ToByte(Fw[7] * 0x10);
                // Per-port byte 6 rebuilt in single-port form: quantity 3 with merge 0 gives 0x30.
                byte CQ1 = Convert.ToByte((Ud_Quantity_1 * 0x10) + CQ);
                byte CQ2 = Convert.ToByte((Ud_Quantity_2 * 0x10) + CQ);
                byte CQ3 = Convert.ToByte((Ud_Quantity_3 * 0x10) + CQ);
                byte CQ4 = Convert.ToByte((Ud_Quantity_4 * 0x10) + CQ);
                // Per-port byte 7 is CI plus the port number, for example 0x11 to 0x14 for the
                // frame zone.
                byte CO1 = Convert.ToByte(CI + 1);
                byte CO2 = Convert.ToByte(CI + 2);
                byte CO3 = Convert.ToByte(CI + 3);
                byte CO4 = Convert.ToByte(CI + 4);
                // Zone 0 or 1: port 0 and each of ports 1 to 4 get the light for that zone, with
                // bytes 6 and 7 set in single-port form before each port's light is stored.
                if (BeforeCircle == 0)
                {
                    n.LightPort0 = 0x0;
                    Fw[7] = CI;
                    n.lightIn0 = new HIDB534II.Light { Ef = Fw, EfBuf = Co };
                    n.LightPort1 = 0x1;
                    Fw[6] = CQ1;
                    Fw[7] = CO1;
                    n.lightIn1 = new HIDB534II.Light { Ef = Fw, EfBuf = Co };
                    n.LightPort2 = 0x2;
                    Fw[6] = CQ2;
                    Fw[7] = CO2;
                    n.lightIn2 = new HIDB534II.Light { Ef = Fw, EfBuf = Co };
                    n.LightPort3 = 0x3;
                    Fw[6] = CQ3;
                    Fw[7] = CO3;
                    n.lightIn3 = new HIDB534II.Light { Ef = Fw, EfBuf = Co };
                    n.LightPort4 = 0x4;
                    Fw[6] = CQ4;
                    Fw[7] = CO4;
                    n.lightIn4 = new HIDB534II.Light { Ef = Fw, EfBuf = Co };
                }

                if (BeforeCircle == 1)
                {
                    n.LightPort0 = 0x10;
                    Fw[7] = CI;
                    n.lightOu0 = new HIDB534II.Light { Ef = Fw, EfBuf = Co };
                    n.LightPort1 = 0x11;
                    Fw[6] = CQ1;
                    Fw[7] = CO1;
                    n.lightOu1 = new HIDB534II.Light { Ef = Fw, EfBuf = Co };
                    n.LightPort2 = 0x12;
                    Fw[6] = CQ2;
                    Fw[7] = CO2;
                    n.lightOu2 = new HIDB534II.Light { Ef = Fw, EfBuf = Co };
                    n.LightPort3 = 0x13;
                    Fw[6] = CQ3;
                    Fw[7] = CO3;
                    n.lightOu3 = new HIDB534II.Light { Ef = Fw, EfBuf = Co };
                    n.LightPort4 = 0x14;
                    Fw[6] = CQ4;
                    Fw[7] = CO4;
                    n.lightOu4 = new HIDB534II.Light { Ef = Fw, EfBuf = Co };

                }

                // Over zone: the same packet is stored as the Al, In and Ou lights of each port 0
                // to 4, so all three zones of every port restore to this effect.
                if (BeforeCircle == 2)
                {
                    n.LightPort0 = 0x20;
                    Fw[7] = CI;
                    n.lightAl0 = new HIDB534II.Light { Ef = Fw, EfBuf = Co };
                    n.lightIn0 = new HIDB534II.Light { Ef = Fw, EfBuf = Co };
                    n.lightOu0 = new HIDB534II.Light { Ef = Fw, EfBuf = Co };
                    n.LightPort1 = 0x21;
                    Fw[6] = CQ1;
                    Fw[7] = CO1;
                    n.lightAl1 = new HIDB534II.Light { Ef = Fw, EfBuf = Co };
                    n.lightIn1 = new HIDB534II.Light { Ef = Fw, EfBuf = Co };
                    n.lightOu1 = new HIDB534II.Light { Ef = Fw, EfBuf = Co };
                    n.LightPort2 = 0x22;
                    Fw[6] = CQ2;
                    Fw[7] = CO2;
                    n.lightAl2 = new HIDB534II.Light { Ef = Fw, EfBuf = Co };
                    n.lightIn2 = new HIDB534II.Light { Ef = Fw, EfBuf = Co };
                    n.lightOu2 = new HIDB534II.Light { Ef = Fw, EfBuf = Co };
                    n.LightPort3 = 0x23;
                    Fw[6] = CQ3;
                    Fw[7] = CO3;
                    n.lightAl3 = new HIDB534II.Light { Ef = Fw, EfBuf = Co };
                    n.lightIn3 = new HIDB534II.Light { Ef = Fw, EfBuf = Co };
                    n.lightOu3 = new HIDB534II.Light { Ef = Fw, EfBuf = Co };
                    n.LightPort4 = 0x24;
                    Fw[6] = CQ4;
                    Fw[7] = CO4;
                    n.lightAl4 = new HIDB534II.Light { Ef = Fw, EfBuf = Co };
                    n.lightIn4 = new HIDB534II.Light { Ef = Fw, EfBuf = Co };
                    n.lightOu4 = new HIDB534II.Light { Ef = Fw, EfBuf = Co };
                }

            }
            // Saved for every mod, including 0.
            hid.FileWriteUser();
        }

        /// <summary>
        /// Reloads the port last saved in the note (Now_LightPort) from the note in memory, without
        /// reading the file, so the controls return to the stored state.
        /// </summary>
        private void Button_Click_Cancel(object sender, RoutedEventArgs e)
        {
            SetHubPort(n.Now_LightPort, 0);
        }

        /// <summary>
        /// Resets the note through hid.NoteInit, saves it, reads it back and refills the controls;
        /// Init_AeolusP2Light is already false by then, so only Init_SetFw_Off can hold back a
        /// SetApply reached during the refill.
        /// </summary>
        private void Button_Click_Default(object sender, RoutedEventArgs e)
        {
            hid.NoteInit();
            hid.FileWriteUser();
            Get_HidNote();
            Get_NoteSetUI();
        }

        /// <summary>
        /// Fills the controls from the note: quantities, MB sync or port selection (which restores
        /// the stored zone, effect and colours), the over-zone indicators, the LightPort fields and
        /// the zone labels of ports 1 to 4.
        /// </summary>
        public void Get_NoteSetUI()
        {
            Init_SetFw_Off = true;
            Ud_Quantity_1 = n.QuantityPort1;
            Ud_Quantity_2 = n.QuantityPort2;
            Ud_Quantity_3 = n.QuantityPort3;
            Ud_Quantity_4 = n.QuantityPort4;
            byte LightMode = n.Now_LightMode;
            byte LightPort = n.Now_LightPort;
            // Set before SetMBSync, because Set_UiState 11 re-selects BeforePort through
            // SetHubPort.
            BeforePort = LightPort;
            SetMBSync(LightMode == 0, 0);
            // Modes 1 and 2 both restore through SetHubPort; mode 0 is handled by SetMBSync above.
            if (LightMode == 1)
            {
                SetHubPort(LightPort, 0);
            }
            if (LightMode == 2)
            {
                SetHubPort(LightPort, 0);
            }

            // Over-zone indicators: for all ports one stored code drives all four ports; otherwise
            // each port follows its own, so LightPort2 0x22 shows port 2 as over.
            if (LightPort == 0)
            {
                Set_UiState(5, n.LightPort0 == 0x20 ? true : false);
            }
            else
            {
                Set_UiState(6, n.LightPort1 == 0x21 ? true : false);
                Set_UiState(7, n.LightPort2 == 0x22 ? true : false);
                Set_UiState(8, n.LightPort3 == 0x23 ? true : false);
                Set_UiState(9, n.LightPort4 == 0x24 ? true : false);
            }
            // Copies the stored codes, replacing the ones SetCircle set during the restore.
            LightPort0 = n.LightPort0;
            LightPort1 = n.LightPort1;
            LightPort2 = n.LightPort2;
            LightPort3 = n.LightPort3;
            LightPort4 = n.LightPort4;

            Set_HubPort_Data(1, Get_HidNo_ToTxt(n.lightIn1.Ef[3]), Get_HidNo_ToTxt(n.lightOu1.Ef[3]), Get_HidNo_ToTxt(n.lightAl1.Ef[3]));
            Set_HubPort_Data(2, Get_HidNo_ToTxt(n.lightIn2.Ef[3]), Get_HidNo_ToTxt(n.lightOu2.Ef[3]), Get_HidNo_ToTxt(n.lightAl2.Ef[3]));
            Set_HubPort_Data(3, Get_HidNo_ToTxt(n.lightIn3.Ef[3]), Get_HidNo_ToTxt(n.lightOu3.Ef[3]), Get_HidNo_ToTxt(n.lightAl3.Ef[3]));
            Set_HubPort_Data(4, Get_HidNo_ToTxt(n.lightIn4.Ef[3]), Get_HidNo_ToTxt(n.lightOu4.Ef[3]), Get_HidNo_ToTxt(n.lightAl4.Ef[3]));

            Init_SetFw_Off = false;
            Print();
        }

        /// <summary>
        /// Logs the quantities and the stored port codes to the console.
        /// </summary>
        public void Print()
        {
            Console.WriteLine("BeforeFanQuantity {0} {1} {2} {3}", Ud_Quantity_1, Ud_Quantity_2, Ud_Quantity_3, Ud_Quantity_4);
            Console.WriteLine("LightMode {0} LightPort {1}", n.Now_LightMode, n.Now_LightPort);
            Console.WriteLine("LightPort0 {0} ", n.LightPort0);
            Console.WriteLine("LightPort {0} {1} {2} {3}", n.LightPort1, n.LightPort2, n.LightPort3, n.LightPort4);
        }

        /// <summary>
        /// Logs the fields of one light, splitting bytes 5 and 6 into nibbles.
        /// </summary>
        void Print_Light(HIDB534II.Light light)
        {
            byte[] Co = light.EfBuf;
            byte[] Fw = light.Ef;
            int Bri = Convert.ToInt32(Fw[4]);
            int DirAndSpeed = Fw[5];
            int Dir = Convert.ToInt32(DirAndSpeed >> 4);
            int Speed = Convert.ToInt32(DirAndSpeed & 0xF);
            int EfAndMerge = Fw[6];
            int Ef = Convert.ToInt32(EfAndMerge >> 4);
            int Merge = EfAndMerge & 0xF;
            Console.WriteLine("Me {0}", Merge);
            Console.WriteLine("Ef {0} {1} {2} {3} {4}", Fw, Bri, Dir, Speed, Ef);
            Console.WriteLine("BufColor {0} ", hid.B2S(Co));
        }

        /// <summary>
        /// Draws the port diagram for a port selection: resets the four ports to their plain image,
        /// hides the MB sync borders and the merge overlay, then shows the lines of all four ports
        /// for 0, one port's line for 1 to 4, and for 5 hides the four port images and shows the
        /// merge overlay.
        /// </summary>
        void HubTxt_01234(int port)
        {
            void Line1()
            {
                PortHid_1.Visibility = Visibility.Collapsed;
                PortLine_1.Visibility = Visibility.Visible;
            }

            void Line2()
            {
                PortHid_2.Visibility = Visibility.Collapsed;
                PortLine_2.Visibility = Visibility.Visible;
            }

            void Line3()
            {
                PortHid_3.Visibility = Visibility.Collapsed;
                PortLine_3.Visibility = Visibility.Visible;
            }

            void Line4()
            {
                PortHid_4.Visibility = Visibility.Collapsed;
                PortLine_4.Visibility = Visibility.Visible;
            }
            Border_MBSync.Visibility = Visibility.Collapsed;
            Border_MBSyncBottom.Visibility = Visibility.Collapsed;
            PortHid_1.Visibility = Visibility.Visible;
            PortHid_2.Visibility = Visibility.Visible;
            PortHid_3.Visibility = Visibility.Visible;
            PortHid_4.Visibility = Visibility.Visible;
            PortLine_1.Visibility = Visibility.Collapsed;
            PortLine_2.Visibility = Visibility.Collapsed;
            PortLine_3.Visibility = Visibility.Collapsed;
            PortLine_4.Visibility = Visibility.Collapsed;
            BorderMerge.Visibility = Visibility.Collapsed;
            GridMerge.Visibility = Visibility.Collapsed;
            switch (port)
            {
                case 0:
                    {
                        Line1();
                        Line2();
                        Line3();
                        Line4();
                        break;
                    }
                case 1:
                    {
                        Line1();
                        break;
                    }
                case 2:
                    {
                        Line2();
                        break;
                    }
                case 3:
                    {
                        Line3();
                        break;
                    }
                case 4:
                    {
                        Line4();
                        break;
                    }
                case 5:
                    {
                        this.PortHid_1.Visibility = Visibility.Collapsed;
                        this.PortHid_2.Visibility = Visibility.Collapsed;
                        this.PortHid_3.Visibility = Visibility.Collapsed;
                        this.PortHid_4.Visibility = Visibility.Collapsed;
                        BorderMerge.Visibility = Visibility.Visible;
                        GridMerge.Visibility = Visibility.Visible;
                        break;
                    }
            }
        }

        /// <summary>
        /// Arranges the rainbow, colour lock and direction controls: 1 rainbow on, 2 rainbow on and
        /// locked, 3 re-enable only, 5 hide the rainbow panel; any other value, such as the 4
        /// passed by Set_UiState 15, gets only the reset and the direction rule.
        /// </summary>
        void RainP_toDir(int i)
        {
            // Every value except 3 first resets the rainbow panel to visible, enabled and
            // unchecked, with the colour lock hidden.
            if (i != 3)
            {
                StackPanelRainbow.Visibility = Visibility.Visible;
                StackPanelRainbow.IsEnabled = true;
                CheckBox_Rainbow.IsChecked = false;
                Grid_ColorLock.Visibility = Visibility.Collapsed;
                CheckBox_ColorLock.IsEnabled = true;
            }
            // The direction panel is shown for any effect but static; rainbow on then hides it
            // again for breathing and heartbeat, whose rainbow codes do not depend on direction.
            if(BeforeUiEf != 0)
            {
                StackPanelDirection.Visibility = Visibility.Visible;
            }

            switch (i)
            {
                case 1:
                    CheckBox_Rainbow.IsChecked = true;
                    Grid_ColorLock.Visibility = Visibility.Visible;
                    if (BeforeUiEf == 1 | BeforeUiEf == 2 )
                    {
                        StackPanelDirection.Visibility = Visibility.Collapsed;
                    }
                    break;
                case 2:
                    StackPanelRainbow.IsEnabled = false;
                    CheckBox_Rainbow.IsChecked = true;
                    Grid_ColorLock.Visibility = Visibility.Visible;
                    CheckBox_ColorLock.IsEnabled = false;
                    if (BeforeUiEf == 1 | BeforeUiEf == 2 )
                    {
                        StackPanelDirection.Visibility = Visibility.Collapsed;
                    }
                    break;
                case 3:
                    StackPanelRainbow.IsEnabled = true;
                    CheckBox_ColorLock.IsEnabled = true;
                    break;
                case 5:
                    StackPanelRainbow.Visibility = Visibility.Hidden;
                    break;
            }
        }

        /// <summary>
        /// Writes effect labels into the centre, frame and over text of one port, or of all four
        /// for port 0; an empty string leaves that text unchanged, which lets Set_UiState change a
        /// single zone's label. Ports outside 0 to 4 change nothing.
        /// </summary>
        public void Set_HubPort_Data(int Port, string In = "", string Ou = "", string Ov = "")
        {
            switch (Port)
            {
                case 0:
                    if (In.Length > 0)
                    {
                        PortCenterTex_1.Text = In;
                    }
                    if (Ou.Length > 0)
                    {
                        PortFrameTex_1.Text = Ou;
                    }
                    if (Ov.Length > 0)
                    {
                        PortOverTex_1.Text = Ov;
                    }
                    if (In.Length > 0)
                    {
                        PortCenterTex_2.Text = In;
                    }
                    if (Ou.Length > 0)
                    {
                        PortFrameTex_2.Text = Ou;
                    }
                    if (Ov.Length > 0)
                    {
                        PortOverTex_2.Text = Ov;
                    }
                    if (In.Length > 0)
                    {
                        PortCenterTex_3.Text = In;
                    }
                    if (Ou.Length > 0)
                    {
                        PortFrameTex_3.Text = Ou;
                    }
                    if (Ov.Length > 0)
                    {
                        PortOverTex_3.Text = Ov;
                    }
                    if (In.Length > 0)
                    {
                        PortCenterTex_4.Text = In;
                    }
                    if (Ou.Length > 0)
                    {
                        PortFrameTex_4.Text = Ou;
                    }
                    if (Ov.Length > 0)
                    {
                        PortOverTex_4.Text = Ov;
                    }
                    break;
                case 1:
                    if (In.Length > 0)
                    {
                        PortCenterTex_1.Text = In;
                    }
                    if (Ou.Length > 0)
                    {
                        PortFrameTex_1.Text = Ou;
                    }
                    if (Ov.Length > 0)
                    {
                        PortOverTex_1.Text = Ov;
                    }
                    break;
                case 2:
                    if (In.Length > 0)
                    {
                        PortCenterTex_2.Text = In;
                    }
                    if (Ou.Length > 0)
                    {
                        PortFrameTex_2.Text = Ou;
                    }
                    if (Ov.Length > 0)
                    {
                        PortOverTex_2.Text = Ov;
                    }
                    break;
                case 3:
                    if (In.Length > 0)
                    {
                        PortCenterTex_3.Text = In;
                    }
                    if (Ou.Length > 0)
                    {
                        PortFrameTex_3.Text = Ou;
                    }
                    if (Ov.Length > 0)
                    {
                        PortOverTex_3.Text = Ov;
                    }
                    break;
                case 4:
                    if (In.Length > 0)
                    {
                        PortCenterTex_4.Text = In;
                    }
                    if (Ou.Length > 0)
                    {
                        PortFrameTex_4.Text = Ou;
                    }
                    if (Ov.Length > 0)
                    {
                        PortOverTex_4.Text = Ov;
                    }
                    break;
            }
        }

        /// <summary>
        /// Maps a stored effect code to its label and, as a side effect, sets the Init_* fields
        /// SetEffectAndColors uses to restore the effect button, rainbow, lock, direction and mode.
        /// Codes with no case, such as 14 or any above 19, return the static label with Init_EfBtn
        /// 0.
        /// </summary>
        public string Get_HidNo_ToTxt(byte b)
        {

            // Looked up on each call so labels follow the current language; these locals hide the
            // fields of the same names.
            string StrStatictText =(string)Application.Current.FindResource("StrAeolusStatic");
            string StrBreathing = (string)Application.Current.FindResource("StrAeolusBreathing");
            string StrHeartbeat = (string)Application.Current.FindResource("StrAeolusHearbeat");
            string StrSpectrum = (string)Application.Current.FindResource("StrAeolusSpectrum");
            string StrRainbow = (string)Application.Current.FindResource("StrAeolusRainbow");
            string StrFlow = (string)Application.Current.FindResource("StrAeolusFlow");
            string StrNeon = (string)Application.Current.FindResource("StrAeolusNeon");
            string StrMeteor = (string)Application.Current.FindResource("StrAeolusMeteor");
            string StrDrum = (string)Application.Current.FindResource("StrAeolusDrum");



            // Defaults applied before the switch; each case changes only what differs from them.
            string en = StrStatictText;
            Init_EfBtn = 0;
            Init_Rainbow = false;
            Init_RainbowLook = false;
            Ch_Merge = 0;
            Init_Merge = false;
            // Ch_Direction = 1 tells SetEffectAndColors to take the direction stored in the saved
            // byte. Codes that clear it use Init_Direction instead, which is 0, or 2 for codes 3
            // and 7.
            Ch_Direction = 1;
            Init_Direction = 0;
            Init_Mode = 1;

            // Codes above 12 set Ch_Merge = 1. Ch_Merge is only reported in the log output of
            // SetEffectAndColors.
            if (b > 0xC)
            {
                Ch_Merge = 1;
            }

            switch (b)
            {
                // Codes 0 to 2 are static: plain, with rainbow, and rainbow merged with the
                // rainbow controls locked.
                case 0:
                    en = StrStatictText;
                    Init_EfBtn = 0;
                    Ch_Direction = 0;
                    break;

                case 1:
                    en = StrStatictText;
                    Init_EfBtn = 0;
                    Init_Rainbow = true;
                    Ch_Direction = 0;
                    break;

                case 2:
                    en = StrStatictText;
                    Init_EfBtn = 0;
                    Init_Rainbow = true;
                    Init_RainbowLook = true;
                    Init_Merge = true;
                    Ch_Direction = 0;
                    break;

                // Code 3 is breathing without rainbow at direction 2, matching EfUIToHid, which
                // sends 3 only when direction is 2.
                case 3:
                    en = StrBreathing;
                    Init_EfBtn = 1;
                    Init_Direction = 2;
                    Ch_Direction = 0;
                    break;

                case 4:
                    en = StrBreathing;
                    Init_EfBtn = 1;
                    Init_Rainbow = true;
                    Ch_Direction = 0;
                    break;

                case 5:
                    en = StrBreathing;
                    Init_EfBtn = 1;
                    Init_Rainbow = true;
                    Init_RainbowLook = true;
                    Init_Merge = true;
                    Ch_Direction = 0;
                    break;

                // Code 6 keeps Ch_Direction 1, so SetEffectAndColors restores the direction from
                // byte 5.
                case 6:
                    en = StrBreathing;
                    Init_EfBtn = 1;
                    break;

                case 7:
                    en = StrHeartbeat;
                    Init_EfBtn = 2;
                    Init_Direction = 2;
                    Ch_Direction = 0;
                    break;

                case 8:
                    en = StrHeartbeat;
                    Init_EfBtn = 2;
                    Init_Rainbow = true;
                    Ch_Direction = 0;
                    break;

                case 9:
                    en = StrHeartbeat;
                    Init_EfBtn = 2;
                    Init_Rainbow = true;
                    Init_RainbowLook = true;
                    Init_Merge = true;
                    Ch_Direction = 0;
                    break;

                case 10:
                    en = StrHeartbeat;
                    Init_EfBtn = 2;
                    break;

                // Each case from 11 up except 17 sets Init_Rainbow and Init_RainbowLook, so the
                // restored rainbow controls are checked and disabled.
                case 11:
                    en = StrSpectrum;
                    Init_EfBtn = 3;
                    Init_Rainbow = true;
                    Init_RainbowLook = true;
                    break;

                case 12:
                    en = StrSpectrum;
                    Init_EfBtn = 3;
                    Init_Rainbow = true;
                    Init_RainbowLook = true;
                    Init_Merge = true;
                    break;

                case 13:
                    en = StrRainbow;
                    Init_EfBtn = 4;
                    Init_Rainbow = true;
                    Init_RainbowLook = true;
                    break;

                case 15:
                    en = StrFlow;
                    Init_EfBtn = 5;
                    Init_Rainbow = true;
                    Init_RainbowLook = true;
                    break;

                case 16:
                    en = StrNeon;
                    Init_EfBtn = 6;
                    Init_Rainbow = true;
                    Init_RainbowLook = true;
                    break;

                case 17:
                    en = StrMeteor;
                    Init_EfBtn = 7;
                    Ch_Direction = 0;
                    break;

                case 18:
                    en = StrDrum;
                    Init_EfBtn = 8;
                    Init_Rainbow = true;
                    Init_RainbowLook = true;
                    Ch_Direction = 0;
                    break;

                // Code 19 is the drum in mode 2; EfUIToHid sends 19 when BeforeMode is 2.
                case 19:
                    en = StrDrum;
                    Init_EfBtn = 8;
                    Init_Rainbow = true;
                    Init_RainbowLook = true;
                    Init_Mode = 2;
                    Ch_Direction = 0;
                    break;
            }
            return en;
        }

        /// <summary>
        /// Shows the MB sync borders for 1 and hides them for 2; other values change nothing.
        /// </summary>
        void MB_OnOff(int i)
        {

            void MB_on()
            {
                Border_MBSync.Visibility = Visibility.Visible;
                Border_MBSyncBottom.Visibility = Visibility.Visible;
            }

            void MB_of()
            {
                Border_MBSync.Visibility = Visibility.Collapsed;
                Border_MBSyncBottom.Visibility = Visibility.Collapsed;
            }

            if (i == 1)
            {
                MB_on();
            }
            if (i == 2)
            {
                MB_of();
            }
        }

        /// <summary>
        /// Language-change handler: relabels the effect icons by EfTy, the port header for
        /// BeforePort and the zone labels. The zone labels go through Get_HidNo_ToTxt, so this also
        /// overwrites the Init_* fields.
        /// </summary>
        private void HandleLanguageChange(string languageCode)
        {

            string StrStatictText = (string)Application.Current.FindResource("StrAeolusStatic");
            string StrBreathing = (string)Application.Current.FindResource("StrAeolusBreathing");
            string StrHeartbeat = (string)Application.Current.FindResource("StrAeolusHearbeat");
            string StrSpectrum = (string)Application.Current.FindResource("StrAeolusSpectrum");
            string StrRainbow = (string)Application.Current.FindResource("StrAeolusRainbow");
            string StrFlow = (string)Application.Current.FindResource("StrAeolusFlow");
            string StrNeon = (string)Application.Current.FindResource("StrAeolusNeon");
            string StrMeteor = (string)Application.Current.FindResource("StrAeolusMeteor");
            string StrDrum = (string)Application.Current.FindResource("StrAeolusDrum");

            // The cast holds because Set_EffectsList adds only LockImgIcon children after clearing
            // the grid.
            foreach (LockImgIcon item in UniformGrid_Effects.Children)
            {
                switch (item.EfTy)
                {

                    case 0:
                        item.Note = StrStatictText;
                        break;
                    case 1:
                        item.Note = StrBreathing;
                        break;
                    case 2:
                        item.Note = StrHeartbeat;
                        break;
                    case 3:
                        item.Note = StrSpectrum;
                        break;
                    case 4:
                        item.Note = StrRainbow;
                        break;
                    case 5:
                        item.Note = StrFlow;
                        break;
                    case 6:
                        item.Note = StrNeon;
                        break;
                    case 7:
                        item.Note = StrMeteor;
                        break;
                    case 8:
                        item.Note = StrDrum;
                        break;

                }
            }

            if(BeforePort == 0)
            {
                Control_TextBlock.Text = (string)Application.Current.FindResource("StrAeolusAllPort");
            }

            if (BeforePort == 1)
            {
                Control_TextBlock.Text = (string)Application.Current.FindResource("StrAeolusPort1");
            }

            if (BeforePort == 2)
            {
                Control_TextBlock.Text = (string)Application.Current.FindResource("StrAeolusPort2");
            }

            if (BeforePort == 3)
            {
                Control_TextBlock.Text = (string)Application.Current.FindResource("StrAeolusPort3");
            }

            if (BeforePort == 4)
            {
                Control_TextBlock.Text = (string)Application.Current.FindResource("StrAeolusPort4");
            }

            // For all ports the port 0 lights fill all four port displays; otherwise each port
            // shows its own lights.
            if (BeforePort == 0) 
            {
                Set_HubPort_Data(0, Get_HidNo_ToTxt(n.lightIn0.Ef[3]), Get_HidNo_ToTxt(n.lightOu0.Ef[3]), Get_HidNo_ToTxt(n.lightAl0.Ef[3]));                
            }
            else
            {
                Set_HubPort_Data(1, Get_HidNo_ToTxt(n.lightIn1.Ef[3]), Get_HidNo_ToTxt(n.lightOu1.Ef[3]), Get_HidNo_ToTxt(n.lightAl1.Ef[3]));
                Set_HubPort_Data(2, Get_HidNo_ToTxt(n.lightIn2.Ef[3]), Get_HidNo_ToTxt(n.lightOu2.Ef[3]), Get_HidNo_ToTxt(n.lightAl2.Ef[3]));
                Set_HubPort_Data(3, Get_HidNo_ToTxt(n.lightIn3.Ef[3]), Get_HidNo_ToTxt(n.lightOu3.Ef[3]), Get_HidNo_ToTxt(n.lightAl3.Ef[3]));
                Set_HubPort_Data(4, Get_HidNo_ToTxt(n.lightIn4.Ef[3]), Get_HidNo_ToTxt(n.lightOu4.Ef[3]), Get_HidNo_ToTxt(n.lightAl4.Ef[3]));
            }
                
        }

        /// <summary>
        /// This duplicates the 10/11 and 20 to 22 branches of Set_UiState.
        /// </summary>
        public void Set_UiState2(int mod, bool over = false)
        {
            // Cases 10 and 11 end in SetApply, so whether anything is sent depends on
            // Init_AeolusP2Light and Init_SetFw_Off at the time of the call.
            switch (mod)
            {
                case 10:
                    MB_OnOff(1);
                    SetApply();
                    break;

                case 11:
                    MB_OnOff(2);
                    SetHubPort(BeforePort, 0);
                    SetApply();
                    break;

            }

            // The two switches share no value, so one call runs at most one branch.
            switch (mod)
            {
                case 20:
                    {
                        BeforeCircle = 0;

                        if (BeforePort == 0)
                        {
                            Set_UiState(5);
                        }
                        if (BeforePort == 1)
                        {
                            Set_UiState(6);
                        }
                        if (BeforePort == 2)
                        {
                            Set_UiState(7);
                        }
                        if (BeforePort == 3)
                        {
                            Set_UiState(8);
                        }
                        if (BeforePort == 4)
                        {
                            Set_UiState(9);
                        }
                        StackPanelMerge.Visibility = Visibility.Hidden;
                        break;
                    }
                case 21:
                    {
                        BeforeCircle = 1;
                        if (BeforePort == 0)
                        {
                            Set_UiState(5);
                        }
                        if (BeforePort == 1)
                        {
                            Set_UiState(6);
                        }
                        if (BeforePort == 2)
                        {
                            Set_UiState(7);
                        }
                        if (BeforePort == 3)
                        {
                            Set_UiState(8);
                        }
                        if (BeforePort == 4)
                        {
                            Set_UiState(9);
                        }
                        StackPanelMerge.Visibility = Visibility.Hidden;
                        break;
                    }
                case 22:
                    {
                        BeforeCircle = 2;
                        if (BeforePort == 0)
                        {
                            Set_UiState(5, true);
                        }
                        if (BeforePort == 1)
                        {
                            Set_UiState(6, true);
                        }
                        if (BeforePort == 2)
                        {
                            Set_UiState(7, true);
                        }
                        if (BeforePort == 3)
                        {
                            Set_UiState(8, true);
                        }
                        if (BeforePort == 4)
                        {
                            Set_UiState(9, true);
                        }

                        StackPanelMerge.Visibility = BeforePort == 0 ? Visibility.Visible : Visibility.Hidden;
                        break;
                    }

            }
        }

        /// <summary>
        /// UI dispatcher keyed by mod: 0 to 4 select a port, 5 to 9 draw the zone indicator for all
        /// ports or one (over picks the over zone), 10 and 11 switch MB sync, 12 and 13 merge, 14
        /// and 15 the rainbow pattern, 20 to 22 select a zone and 30 to 38 select effect 0 to 8. It
        /// calls itself for redraws, and branches 10, 11 and 13 can reach SetApply.
        /// </summary>
        public void Set_UiState(int mod, bool over = false)
        {

            // Each CircleP shows, for one port, either the over indicator alone or the frame and
            // centre indicators together.
            void CircleP1()
            {
                if (over)
                {
                    PortOverVis_1.Visibility = Visibility.Visible;
                    PortFrameVis_1.Visibility = Visibility.Hidden;
                    PortCenterVis_1.Visibility = Visibility.Hidden;
                }
                else
                {
                    PortOverVis_1.Visibility = Visibility.Hidden;
                    PortFrameVis_1.Visibility = Visibility.Visible;
                    PortCenterVis_1.Visibility = Visibility.Visible;
                }
            }

            void CircleP2()
            {
                if (over)
                {
                    PortOverVis_2.Visibility = Visibility.Visible;
                    PortFrameVis_2.Visibility = Visibility.Hidden;
                    PortCenterVis_2.Visibility = Visibility.Hidden;
                }
                else
                {
                    PortOverVis_2.Visibility = Visibility.Hidden;
                    PortFrameVis_2.Visibility = Visibility.Visible;
                    PortCenterVis_2.Visibility = Visibility.Visible;
                }
            }

            void CircleP3()
            {
                if (over)
                {
                    PortOverVis_3.Visibility = Visibility.Visible;
                    PortFrameVis_3.Visibility = Visibility.Hidden;
                    PortCenterVis_3.Visibility = Visibility.Hidden;
                }
                else
                {
                    PortOverVis_3.Visibility = Visibility.Hidden;
                    PortFrameVis_3.Visibility = Visibility.Visible;
                    PortCenterVis_3.Visibility = Visibility.Visible;
                }
            }

            void CircleP4()
            {
                if (over)
                {
                    PortOverVis_4.Visibility = Visibility.Visible;
                    PortFrameVis_4.Visibility = Visibility.Hidden;
                    PortCenterVis_4.Visibility = Visibility.Hidden;
                }
                else
                {
                    PortOverVis_4.Visibility = Visibility.Hidden;
                    PortFrameVis_4.Visibility = Visibility.Visible;
                    PortCenterVis_4.Visibility = Visibility.Visible;
                }
            }

            // Resets the four ports to their plain image and hides the MB sync borders before a
            // port is drawn.
            void Ui_PortHid()
            {
                PortHid_1.Visibility = Visibility.Visible;
                PortHid_2.Visibility = Visibility.Visible;
                PortHid_3.Visibility = Visibility.Visible;
                PortHid_4.Visibility = Visibility.Visible;
                PortLine_1.Visibility = Visibility.Collapsed;
                PortLine_2.Visibility = Visibility.Collapsed;
                PortLine_3.Visibility = Visibility.Collapsed;
                PortLine_4.Visibility = Visibility.Collapsed;
                Border_MBSync.Visibility = Visibility.Collapsed;
                Border_MBSyncBottom.Visibility = Visibility.Collapsed;
            }
            Console.WriteLine("mod {0}", mod);

            // Looked up on each call so the labels written by cases 30 to 38 use the current
            // language.
            string StrStatictText = (string)Application.Current.FindResource("StrAeolusStatic");
            string StrBreathing = (string)Application.Current.FindResource("StrAeolusBreathing");
            string StrHeartbeat = (string)Application.Current.FindResource("StrAeolusHearbeat");
            string StrSpectrum = (string)Application.Current.FindResource("StrAeolusSpectrum");
            string StrRainbow = (string)Application.Current.FindResource("StrAeolusRainbow");
            string StrFlow = (string)Application.Current.FindResource("StrAeolusFlow");
            string StrNeon = (string)Application.Current.FindResource("StrAeolusNeon");
            string StrMeteor = (string)Application.Current.FindResource("StrAeolusMeteor");
            string StrDrum = (string)Application.Current.FindResource("StrAeolusDrum");


            // Values below 5 reset the port diagram and store the port; the switch then draws the
            // chosen port.
            if (mod < 5)
            {
                Ui_PortHid();
                BeforePort = Convert.ToByte(mod);
            }

            // Common reset for effect selection: rainbow, all swatches, speed and direction shown,
            // the middle direction button hidden and the drum mode panel collapsed, before the
            // effect case hides what it does not use.
            if (mod >= 30)
            {
                StackPanelRainbow.Visibility = Visibility.Visible;
                StackPanelRainbow.IsEnabled = true;
                RadioButtonColor1_3.Visibility = Visibility.Visible;
                RadioButtonColor1_4.Visibility = Visibility.Visible;
                RadioButtonColor1_5.Visibility = Visibility.Visible;
                RadioButtonColor1_6.Visibility = Visibility.Visible;
                StackPanelSpeed.Visibility = Visibility.Visible;
                StackPanelDirection.Visibility = Visibility.Visible;
                Button_DirM.Visibility = Visibility.Hidden;
                StackPanelMode.Visibility = Visibility.Collapsed;
            }

            switch (mod)
            {
                case 0:
                    {
                        HubTxt_01234(0);
                        Control_TextBlock.Text = (string)Application.Current.FindResource("StrAeolusAllPort");
                        break;
                    }
                case 1:
                    {
                        HubTxt_01234(1);
                        Control_TextBlock.Text = (string)Application.Current.FindResource("StrAeolusPort1");
                        break;
                    }
                case 2:
                    {
                        HubTxt_01234(2);
                        Control_TextBlock.Text = (string)Application.Current.FindResource("StrAeolusPort2");
                        break;
                    }
                case 3:
                    {
                        HubTxt_01234(3);
                        Control_TextBlock.Text = (string)Application.Current.FindResource("StrAeolusPort3");
                        break;
                    }
                case 4:
                    {
                        HubTxt_01234(4);
                        Control_TextBlock.Text = (string)Application.Current.FindResource("StrAeolusPort4");
                        break;
                    }
                // Case 5 draws all four ports at once; 6 to 9 draw ports 1 to 4.
                case 5:
                    {
                        CircleP1();
                        CircleP2();
                        CircleP3();
                        CircleP4();
                        break;
                    }
                case 6:
                    {
                        CircleP1();
                        break;
                    }
                case 7:
                    {
                        CircleP2();
                        break;
                    }
                case 8:
                    {
                        CircleP3();
                        break;
                    }
                case 9:
                    {
                        CircleP4();
                        break;
                    }
                // MB sync on: show the sync borders and send.
                case 10:
                    MB_OnOff(1);
                    SetApply();
                    break;
                // MB sync off: hide the borders, redraw the current port and reload its stored
                // zone and effect, then send.
                case 11:
                    MB_OnOff(2);
                    SetHubPort(BeforePort, 0);
                    SetApply();
                    break;
                // Merge on: ports, zones and effects are disabled and the current zone and effect
                // show a lock icon, so the selection cannot change while merged.
                case 12:
                    {
                        BorderMerge.Visibility = Visibility.Visible;
                        GridMerge.Visibility = Visibility.Visible;
                        RadioButton_HubAll.IsEnabled = false;
                        RadioButton_Hub1.IsEnabled = false;
                        RadioButton_Hub2.IsEnabled = false;
                        RadioButton_Hub3.IsEnabled = false;
                        RadioButton_Hub4.IsEnabled = false;
                        PortLine_1.Visibility = Visibility.Hidden;
                        PortLine_2.Visibility = Visibility.Hidden;
                        PortLine_3.Visibility = Visibility.Hidden;
                        PortLine_4.Visibility = Visibility.Hidden;

                        CirOver.IsEnabled = false;
                        CirFram.IsEnabled = false;
                        CirCent.IsEnabled = false;

                        if (BeforeCircle == 0)
                        {
                            CirCent.LockVisibility = Visibility.Visible;
                        }

                        if (BeforeCircle == 1)
                        {
                            this.CirFram.LockVisibility = Visibility.Visible;
                        }

                        if (BeforeCircle == 2)
                        {
                            this.CirOver.LockVisibility = Visibility.Visible;
                        }

                        UniformGrid_Effects.IsEnabled = false;

                        // Guards the index, so a BeforeUiEf at or beyond the icon count skips the
                        // lock icons.
                        if (UniformGrid_Effects.Children.Count > BeforeUiEf)
                        {
                            foreach (var item in UniformGrid_Effects.Children)
                            {
                                ((LockImgIcon)item).LockVisibility = Visibility.Hidden;
                            }

                            ((LockImgIcon)UniformGrid_Effects.Children[BeforeUiEf]).LockVisibility = Visibility.Visible;
                        }

                        // Effects 0 to 4, 6 and 8 get the rainbow pattern forced on and locked,
                        // which EfUIToHid needs for the merged codes 2, 5, 9 and 12; flow and
                        // meteor (5 and 7) hide the rainbow panel instead.
                        switch (BeforeUiEf)
                        {
                            case 0:
                            case 1:
                            case 2:
                            case 3:
                            case 4:
                            case 6:
                            case 8:
                                {
                                    SetRainbowPattern(true, 0);
                                    StackPanelRainbow.IsEnabled = false;
                                    CheckBox_ColorLock.IsEnabled = false;
                                    break;
                                }
                            case 5:
                            case 7:
                                {
                                    RainP_toDir(5);
                                    StackPanelRainbow.IsEnabled = false;
                                    break;
                                }
                        }

                        // Merged breathing, heartbeat, meteor and drum hide the direction panel.
                        if (BeforeUiEf == 1 | BeforeUiEf == 2 | BeforeUiEf == 7 | BeforeUiEf == 8)
                        {
                            StackPanelDirection.Visibility = Visibility.Collapsed;
                        }

                        BeforeMerge = 0x3;
                        Console.WriteLine("BeforeCircle {0} BeforeUiEf {1}", BeforeCircle, BeforeUiEf);

                        break;
                    }
                // Merge off: unlock the port, zone and effect controls and redraw the current port
                // and effect through recursive calls.
                case 13:
                    {
                        BorderMerge.Visibility = Visibility.Collapsed;
                        GridMerge.Visibility = Visibility.Collapsed;
                        RadioButton_HubAll.IsEnabled = true;
                        RadioButton_Hub1.IsEnabled = true;
                        RadioButton_Hub2.IsEnabled = true;
                        RadioButton_Hub3.IsEnabled = true;
                        RadioButton_Hub4.IsEnabled = true;

                        CirOver.IsEnabled = true;
                        CirFram.IsEnabled = true;
                        CirCent.IsEnabled = true;

                        CirCent.LockVisibility = Visibility.Hidden;
                        CirFram.LockVisibility = Visibility.Hidden;
                        CirOver.LockVisibility = Visibility.Hidden;
                        UniformGrid_Effects.IsEnabled = true;
                        foreach (var item in UniformGrid_Effects.Children)
                        {
                            ((LockImgIcon)item).LockVisibility = Visibility.Hidden;
                        }
                        // Set_UiState(BeforePort) assumes the port is 0 to 4, because only values
                        // below 5 select a port.
                        Set_UiState(BeforePort);
                        Set_UiState(30 + BeforeUiEf);

                        // Cleared before SetApply so the packet carries merge 0; the send happens
                        // only when the note says the last saved state was merged.
                        BeforeMerge = 0;
                        if (n.Now_Marge == 0x3)
                        {
                            SetApply();
                        }
                        break;
                    }

                // Rainbow on or off, recorded here and then laid out by RainP_toDir.
                case 14:
                    BeforeRainbowPattern = true;
                    RainP_toDir(1);
                    break;

                case 15:
                    BeforeRainbowPattern = false;
                    RainP_toDir(4);
                    break;
            }

            // Zone and effect selection; these values never reach the switch above.
            switch (mod)
            {
                // Select zone 0 and draw it on the current port, or on all four for port 0; the
                // merge panel is hidden because merge is offered only for the over zone.
                case 20:
                    {
                        BeforeCircle = 0;

                        if (BeforePort == 0)
                        {
                            Set_UiState(5);
                        }
                        if (BeforePort == 1)
                        {
                            Set_UiState(6);
                        }
                        if (BeforePort == 2)
                        {
                            Set_UiState(7);
                        }
                        if (BeforePort == 3)
                        {
                            Set_UiState(8);
                        }
                        if (BeforePort == 4)
                        {
                            Set_UiState(9);
                        }
                        StackPanelMerge.Visibility = Visibility.Hidden;
                        break;
                    }
                case 21:
                    {
                        BeforeCircle = 1;
                        if (BeforePort == 0)
                        {
                            Set_UiState(5);
                        }
                        if (BeforePort == 1)
                        {
                            Set_UiState(6);
                        }
                        if (BeforePort == 2)
                        {
                            Set_UiState(7);
                        }
                        if (BeforePort == 3)
                        {
                            Set_UiState(8);
                        }
                        if (BeforePort == 4)
                        {
                            Set_UiState(9);
                        }
                        StackPanelMerge.Visibility = Visibility.Hidden;
                        break;
                    }
                case 22:
                    {
                        BeforeCircle = 2;
                        if (BeforePort == 0)
                        {
                            Set_UiState(5, true);
                        }
                        if (BeforePort == 1)
                        {
                            Set_UiState(6, true);
                        }
                        if (BeforePort == 2)
                        {
                            Set_UiState(7, true);
                        }
                        if (BeforePort == 3)
                        {
                            Set_UiState(8, true);
                        }
                        if (BeforePort == 4)
                        {
                            Set_UiState(9, true);
                        }

                        // Merge is offered only for the over zone on all ports.
                        StackPanelMerge.Visibility = BeforePort == 0 ? Visibility.Visible : Visibility.Hidden;
                        break;
                    }
                // Each effect case records BeforeUiEf, adjusts the controls that effect uses and
                // writes its label into the selected zone of the current port, leaving the other
                // zones' labels untouched.
                case 30:
                    {
                        BeforeUiEf = 0;
                        CheckBox_ColorLock.IsEnabled = true;
                        // Static has neither speed nor direction.
                        StackPanelSpeed.Visibility = Visibility.Collapsed;
                        StackPanelDirection.Visibility = Visibility.Collapsed;
                        if (BeforeCircle == 0)
                        {
                            Set_HubPort_Data(BeforePort, StrStatictText, "", "");
                        }
                        if (BeforeCircle == 1)
                        {
                            Set_HubPort_Data(BeforePort, "", StrStatictText, "");
                        }
                        if (BeforeCircle == 2)
                        {
                            Set_HubPort_Data(BeforePort, "", "", StrStatictText);
                        }
                        break;
                    }
                case 31:
                    {
                        BeforeUiEf = 1;
                        CheckBox_ColorLock.IsEnabled = true;
                        Button_DirM.Visibility = Visibility.Visible;
                        // Breathing shows the middle direction button, and the direction panel
                        // only while rainbow is off, since rainbow breathing has one code whatever
                        // the direction.
                        StackPanelDirection.Visibility = CheckBox_Rainbow.IsChecked.GetValueOrDefault() ? Visibility.Collapsed : Visibility.Visible;
                        if (BeforeCircle == 0)
                        {
                            Set_HubPort_Data(BeforePort, StrBreathing, "", "");
                        }
                        if (BeforeCircle == 1)
                        {
                            Set_HubPort_Data(BeforePort, "", StrBreathing, "");
                        }
                        if (BeforeCircle == 2)
                        {
                            Set_HubPort_Data(BeforePort, "", "", StrBreathing);
                        }
                        break;
                    }
                case 32:
                    {
                        BeforeUiEf = 2;
                        CheckBox_ColorLock.IsEnabled = true;
                        Button_DirM.Visibility = Visibility.Visible;
                        StackPanelDirection.Visibility = CheckBox_Rainbow.IsChecked.GetValueOrDefault() ? Visibility.Collapsed : Visibility.Visible;
                        if (BeforeCircle == 0)
                        {
                            Set_HubPort_Data(BeforePort, StrHeartbeat, "", "");
                        }
                        if (BeforeCircle == 1)
                        {
                            Set_HubPort_Data(BeforePort, "", StrHeartbeat, "");
                        }
                        if (BeforeCircle == 2)
                        {
                            Set_HubPort_Data(BeforePort, "", "", StrHeartbeat);
                        }
                        break;
                    }
                // Spectrum, rainbow, neon and drum check CheckBox_Rainbow and disable it, so
                // SetApply reads rainbow on; spectrum depends on this for codes 11 and 12.
                case 33:
                    {
                        BeforeUiEf = 3;
                        StackPanelRainbow.IsEnabled = false;
                        CheckBox_Rainbow.IsChecked = true;
                        Grid_ColorLock.Visibility = this.Visibility;
                        CheckBox_ColorLock.IsEnabled = false;
                        if (BeforeCircle == 0)
                        {
                            Set_HubPort_Data(BeforePort, StrSpectrum, "", "");
                        }
                        if (BeforeCircle == 1)
                        {
                            Set_HubPort_Data(BeforePort, "", StrSpectrum, "");
                        }
                        if (BeforeCircle == 2)
                        {
                            Set_HubPort_Data(BeforePort, "", "", StrSpectrum);
                        }
                        break;
                    }
                case 34:
                    {
                        BeforeUiEf = 4;
                        StackPanelRainbow.IsEnabled = false;
                        CheckBox_Rainbow.IsChecked = true;
                        Grid_ColorLock.Visibility = this.Visibility;
                        CheckBox_ColorLock.IsEnabled = false;
                        if (BeforeCircle == 0)
                        {
                            Set_HubPort_Data(BeforePort, StrRainbow, "", "");
                        }
                        if (BeforeCircle == 1)
                        {
                            Set_HubPort_Data(BeforePort, "", StrRainbow, "");
                        }
                        if (BeforeCircle == 2)
                        {
                            Set_HubPort_Data(BeforePort, "", "", StrRainbow);
                        }
                        break;
                    }

                // Flow hides the rainbow panel and leaves rainbow unchecked.
                case 35:
                    {
                        BeforeUiEf = 5;
                        StackPanelRainbow.Visibility = Visibility.Hidden;
                        StackPanelRainbow.IsEnabled = true;
                        CheckBox_Rainbow.IsChecked = false;
                        Grid_ColorLock.Visibility = Visibility.Hidden;
                        if (BeforeCircle == 0)
                        {
                            Set_HubPort_Data(BeforePort, StrFlow, "", "");
                        }
                        if (BeforeCircle == 1)
                        {
                            Set_HubPort_Data(BeforePort, "", StrFlow, "");
                        }
                        if (BeforeCircle == 2)
                        {
                            Set_HubPort_Data(BeforePort, "", "", StrFlow);
                        }
                        break;
                    }

                case 36:
                    {
                        BeforeUiEf = 6;
                        StackPanelRainbow.IsEnabled = false;
                        CheckBox_Rainbow.IsChecked = true;
                        Grid_ColorLock.Visibility = this.Visibility;
                        CheckBox_ColorLock.IsEnabled = false;

                        if (BeforeCircle == 0)
                        {
                            Set_HubPort_Data(BeforePort, StrNeon, "", "");
                        }
                        if (BeforeCircle == 1)
                        {
                            Set_HubPort_Data(BeforePort, "", StrNeon, "");
                        }
                        if (BeforeCircle == 2)
                        {
                            Set_HubPort_Data(BeforePort, "", "", StrNeon);
                        }
                        break;
                    }
                case 37:
                    {
                        BeforeUiEf = 7;
                        StackPanelRainbow.Visibility = Visibility.Hidden;
                        StackPanelRainbow.IsEnabled = true;
                        CheckBox_Rainbow.IsChecked = false;
                        Grid_ColorLock.Visibility = Visibility.Hidden;
                        // Meteor hides swatches 3 to 6 and the direction panel; SetApply still
                        // sends all six swatch colours.
                        RadioButtonColor1_3.Visibility = Visibility.Hidden;
                        RadioButtonColor1_4.Visibility = Visibility.Hidden;
                        RadioButtonColor1_5.Visibility = Visibility.Hidden;
                        RadioButtonColor1_6.Visibility = Visibility.Hidden;
                        StackPanelDirection.Visibility = Visibility.Collapsed;

                        if (BeforeCircle == 0)
                        {
                            Set_HubPort_Data(BeforePort, StrMeteor, "", "");
                        }
                        if (BeforeCircle == 1)
                        {
                            Set_HubPort_Data(BeforePort, "", StrMeteor, "");
                        }
                        if (BeforeCircle == 2)
                        {
                            Set_HubPort_Data(BeforePort, "", "", StrMeteor);
                        }
                        break;
                    }
                case 38:
                    {
                        BeforeUiEf = 8;
                        StackPanelRainbow.IsEnabled = false;
                        CheckBox_Rainbow.IsChecked = true;
                        Grid_ColorLock.Visibility = this.Visibility;
                        CheckBox_ColorLock.IsEnabled = false;
                        StackPanelDirection.Visibility = Visibility.Collapsed;
                        // Drum shows the mode panel, which chooses code 18 or 19.
                        StackPanelMode.Visibility = Visibility.Visible;
                        if (BeforeCircle == 0)
                        {
                            Set_HubPort_Data(BeforePort, StrDrum, "", "");
                        }
                        if (BeforeCircle == 1)
                        {
                            Set_HubPort_Data(BeforePort, "", StrDrum, "");
                        }
                        if (BeforeCircle == 2)
                        {
                            Set_HubPort_Data(BeforePort, "", "", StrDrum);
                        }
                        break;
                    }
            }
        }
    }
}
