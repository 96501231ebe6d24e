/*
 * Edits and saves button bindings for one of several input devices, storing each binding as a key
 * in a per-device section of an INI file beside the executable. A background thread polls the
 * keyboard, four XInput slots and up to two DirectInput pads, and the keyboard and each pad state
 * object latch a new press. A 10 ms UI timer then writes that press into whichever binding box has
 * focus and releases the latch. Switching device or culture saves the current boxes with Apply
 * before loading new ones with Load, so the INI changes while the user edits. A hidden copy of the
 * INI taken at startup is restored on close unless the Apply button was used.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using SharpDX.DirectInput;
using System.Linq;
using System.Media;
using System.Windows.Input;
using System.Data;
using Key = SharpDX.DirectInput.Key;
using Keyboard = System.Windows.Input.Keyboard;

namespace lormeRa
{
    /// <summary>
    /// MainWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Marker text for an unbound item. The constructor replaces it with a localized resource
        /// string, and boxes are compared against it by equality, so the localized text itself is
        /// the marker.
        /// </summary>
        private static string DISABLED = "DISABLED";
        /// <summary>
        /// Suffix shown for an absent device and the name of a cleared joypad. It is also replaced
        /// by a localized string in the constructor, and UpdateKeyAsign greys any device entry
        /// whose text contains it.
        /// </summary>
        private static string DISCONNECTED = "DISCONNECTED";

        /// <summary>
        /// Bindings live in an INI beside the executable. The path with a trailing underscore holds
        /// the startup copy used to undo changes on close.
        /// </summary>
        private string iniFilePath = AppDomain.CurrentDomain.BaseDirectory + "SELVAVEL.ini";
        private string iniBackupFilePath = AppDomain.CurrentDomain.BaseDirectory + "SELVAVEL.ini_";

        /// <summary>
        /// Shared by Load, Apply and UpdateKeyAsign to turn keys into box texts and box texts back
        /// into keys; pullDownList changes its culture.
        /// </summary>
        private myCutureSetting cultureSetting = new myCutureSetting();

        private void pullDownList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Apply runs before SetCulture, so the boxes, which still show the old culture's
            // texts, are converted back into keys while cultureSetting holds the culture they were
            // made with. Load then rereads the same section and renders it in the new culture.
            Apply(s_iniSectionName[(int)deviceType]);

            // SelectedValue comes from the value column built by SettingComboBox, which holds a
            // myCultureEnum.
            myCultureEnum culture = (myCultureEnum)pullDownList.SelectedValue;

            cultureSetting.SetCulture(culture);
            
            Load(s_iniSectionName[(int)deviceType]);
        }

        /// <summary>
        /// One INI section per device, indexed by (int)deviceType, so its order must match
        /// DEVICE_TYPE: four XInput slots, two DirectInput pads, then the keyboard.
        /// </summary>
        private string[] s_iniSectionName = { 
            "controlSettingXI0"
            , "controlSettingXI1"
            , "controlSettingXI2"
            , "controlSettingXI3"
            , "controlSettingJS0"
            , "controlSettingJS1"
            , "controlSettingKB"
        };

        /// <summary>
        /// Win32 INI writer, used by Apply to store one binding per call.
        /// </summary>
        [DllImport("KERNEL32.DLL")]
        public static extern uint WritePrivateProfileString(string lpAppName, string lpKeyName, string lpString, string lpFileName); 

        /// <summary>
        /// Win32 INI reader. Load passes an empty default, so a missing key reads as an empty
        /// string.
        /// </summary>
        [DllImport("KERNEL32.DLL")]
        public static extern uint GetPrivateProfileString(string lpAppName, string lpKeyName, string lpDefault, System.Text.StringBuilder lpReturnedString, uint nSize, string lpFileName); 
        
        /// <summary>
        /// Device currently shown. Its value is the index into s_iniSectionName and equals
        /// comboBoxDevice's selected index.
        /// </summary>
        private MainWindow.DEVICE_TYPE deviceType;

        /// <summary>
        /// Drives UpdateKeyAsign on the UI thread every 10 ms.
        /// </summary>
        private DispatcherTimer dispatcherTimer;

        /// <summary>
        /// Keyboard capture state, updated by the polling thread and read and released by
        /// UpdateKeyAsign.
        /// </summary>
        private myKeyboardState keyboard = new myKeyboardState();

        /// <summary>
        /// One DirectInput instance shared by the keyboard, both joypads and device enumeration.
        /// </summary>
        private static DirectInput directInput = new DirectInput();

        /// <summary>
        /// First and second usable DirectInput pads found by the polling thread, in enumeration
        /// order.
        /// </summary>
        private myJoypadState joypad0 = new myJoypadState();

        private myJoypadState joypad1 = new myJoypadState();

        /// <summary>
        /// Holds one entry per XInput slot: an empty suffix when the slot is connected,
        /// DISCONNECTED otherwise. The polling thread writes it and UpdateKeyAsign shows it.
        /// </summary>
        private string[] xinput = new string[4];

        /// <summary>
        /// Each entry pairs a resource key for the label with a name that serves as the text box
        /// name, the INI key and the suffix of the matching IMAGE_ picture. These rows go in the
        /// first panel.
        /// </summary>
        private PAD_ITEM[] userItem1 = {
              new PAD_ITEM("Label_Key_Start", "BUTTON_START")
            , new PAD_ITEM("Label_Key_Back", "BUTTON_SELECT")
            , new PAD_ITEM("Label_Key_Y", "BUTTON_R_UP")
            , new PAD_ITEM("Label_Key_A", "BUTTON_R_DOWN")
            , new PAD_ITEM("Label_Key_X", "BUTTON_R_LEFT")
            , new PAD_ITEM("Label_Key_B", "BUTTON_R_RIGHT")
            , new PAD_ITEM("Label_Key_LS_Click", "BUTTON_L3")
            , new PAD_ITEM("Label_Key_RS_Click", "BUTTON_R3")
            , new PAD_ITEM("Label_Key_LB", "BUTTON_L1")
            , new PAD_ITEM("Label_Key_RB", "BUTTON_R1")
            , new PAD_ITEM("Label_Key_LT", "BUTTON_L2")
            , new PAD_ITEM("Label_Key_RT", "BUTTON_R2")
        };

        /// <summary>
        /// Stick and directional items for the second panel, built the same way as userItem1.
        /// </summary>
        private PAD_ITEM[] userItem2 = {
              new PAD_ITEM("Label_Key_LS_Up", "BUTTON_LS_UP")
            , new PAD_ITEM("Label_Key_LS_Down", "BUTTON_LS_DOWN")
            , new PAD_ITEM("Label_Key_LS_Left", "BUTTON_LS_LEFT")
            , new PAD_ITEM("Label_Key_LS_Right", "BUTTON_LS_RIGHT")
            , new PAD_ITEM("Label_Key_RS_Up", "BUTTON_RS_UP")
            , new PAD_ITEM("Label_Key_RS_Down", "BUTTON_RS_DOWN")
            , new PAD_ITEM("Label_Key_RS_Left", "BUTTON_RS_LEFT")
            , new PAD_ITEM("Label_Key_RS_Right", "BUTTON_RS_RIGHT")
            , new PAD_ITEM("Label_Key_DPAD_Up", "BUTTON_L_UP")
            , new PAD_ITEM("Label_Key_DPAD_Down", "BUTTON_L_DOWN")
            , new PAD_ITEM("Label_Key_DPAD_Left", "BUTTON_L_LEFT")
            , new PAD_ITEM("Label_Key_DPAD_Right", "BUTTON_L_RIGHT")
        };

        /// <summary>
        /// Every binding box in creation order, userItem1 then userItem2. Load and Apply walk it to
        /// read and write one INI key per box, and tb_TextChanged uses it to keep texts unique.
        /// </summary>
        List<TextBox> padItemList = new List<TextBox>();
        /// <summary>
        /// Images found directly in padDock, searched by SetImageVisible.
        /// </summary>
        List<Image>   padImageList = new List<Image>();

        /// <summary>
        /// Resource keys of the culture names, read by index in SettingComboBox, so they follow
        /// myCultureEnum's order.
        /// </summary>
        private string[] myCultureList =
        {
            "Label_SelectCultureEng"
            , "Label_SelectCultureFre"
            , "Label_SelectCultureIta"
            , "Label_SelectCultureGer"
            , "Label_SelectCultureSpa"
            , "Label_SelectCultureRus"
            , "Label_SelectCultureBrp"
            , "Label_SelectCulturePol"
        };

        public MainWindow()
        {
            // Another process with the same name is already running, so this window closes at once
            // and skips all setup.
            if (Process.GetProcessesByName(Process.GetCurrentProcess().ProcessName).Length > 1)
            {
                Close();
                return;
            }

            // Controls must exist before the pad items are added to their panels and the localized
            // markers are read.
            InitializeComponent();

            // Replacing the markers before CreatePadItem means new boxes start with the localized
            // DISABLED text.
            DISABLED = ZalveVo.Properties.Resources.Label_Key_Disabled;
            DISCONNECTED = ZalveVo.Properties.Resources.Label_Disconnected;

            foreach (PAD_ITEM item in userItem1)
            {
                userStackPanel1.Children.Add(CreatePadItem(item.label, item.name));
            }

            foreach (PAD_ITEM item in userItem2)
            {
                userStackPanel2.Children.Add(CreatePadItem(item.label, item.name));
            }

            // Only direct Image children of padDock are collected; other elements are ignored.
            foreach (UIElement child in padDock.Children)
            {
                Image image = child as Image;
                if (image != null)
                {
                    padImageList.Add(image);
                }
            }

            // Background thread, so it does not keep the process alive after the window closes; it
            // loops forever polling devices.
            Thread devicePolingTask = new Thread(new ThreadStart(DevicePolingTask));
            devicePolingTask.IsBackground = true;
            devicePolingTask.Start();

            // Each 10 ms tick refreshes the device labels and consumes any latched press.
            dispatcherTimer = new DispatcherTimer(DispatcherPriority.Normal);
            dispatcherTimer.Interval = new TimeSpan(0, 0, 0, 0, 10);
            dispatcherTimer.Tick += new EventHandler(UpdateKeyAsign);
            dispatcherTimer.Start();

            // The culture is detected by cultureSetting, applied, and then shown as the
            // pull-down's selection.
            myCultureEnum culture = cultureSetting.DetectCultureEnum();

            cultureSetting.SetCulture(culture);

            SettingComboBox(pullDownList);

            // The selection is set before the handler is attached, so this initial choice does not
            // trigger an Apply and Load.
            pullDownList.SelectedIndex = (int)culture;
            pullDownList.SelectionChanged += new SelectionChangedEventHandler(pullDownList_SelectionChanged);

            // Starts on the first XInput slot, for which Load shows the unable panel and reads no
            // bindings.
            comboBoxDevice.SelectedIndex = 0;
            deviceType = (MainWindow.DEVICE_TYPE)comboBoxDevice.SelectedIndex;

            Load(s_iniSectionName[(int)deviceType]);

            // The backup is taken after the initial Load and before any Apply, so it holds the INI
            // as it was at startup.
            CreateBackup();
        }

        /// <summary>
        /// Runs for the life of the process on the background thread. Each pass updates the
        /// keyboard latch, the XInput connection flags and the two joypads, whose results
        /// UpdateKeyAsign reads on the UI thread.
        /// </summary>
        public void DevicePolingTask()
        {
            // One controller object per XInput user index, created once and queried on every pass.
            SharpDX.XInput.Controller[] xinputDevice =
            {
                  new SharpDX.XInput.Controller(SharpDX.XInput.UserIndex.One)
                , new SharpDX.XInput.Controller(SharpDX.XInput.UserIndex.Two)
                , new SharpDX.XInput.Controller(SharpDX.XInput.UserIndex.Three)
                , new SharpDX.XInput.Controller(SharpDX.XInput.UserIndex.Four)
            };

            while (true)
            {
                keyboard.Update();

                for (int i = 0; i < xinputDevice.Length; i++)
                {
                    // An empty suffix when connected, so the combo entry shows only its label and
                    // number.
                    xinput[i] = (xinputDevice[i].IsConnected) ? "" : DISCONNECTED;
                }

                // Gamepads and joysticks are enumerated anew on each pass and merged into one
                // list, gamepads first.
                var dinputDevice = directInput.GetDevices(DeviceType.Gamepad, DeviceEnumerationFlags.AllDevices);
                dinputDevice = dinputDevice.Union(directInput.GetDevices(DeviceType.Joystick,      DeviceEnumerationFlags.AllDevices)).ToList();

                bool checkResult = false;
                bool exception = false;

                // Devices whose interface path contains "ig_" are removed. Removing an item ends
                // the foreach, so the scan restarts from the beginning until a full pass removes
                // nothing.
                while (checkResult == false)
                {
                    checkResult = true;
                    foreach (var device in dinputDevice)
                    {
                        try
                        {
                            // Each device is opened only to read its interface path and is
                            // disposed at once by the using block.
                            using (SharpDX.DirectInput.Joystick joystick = new SharpDX.DirectInput.Joystick(directInput, device.InstanceGuid))
                            {
                                if (joystick == null || joystick.Properties.InterfacePath.Contains("ig_"))
                                {
                                    checkResult = false;
                                    dinputDevice.Remove(device);

                                    break;
                                }
                            }
                        }
                        catch (System.Exception)
                        {
                            // Any failure to open a device ends filtering and marks this pass as
                            // failed.
                            exception = true;

                            break;
                        }
                    }
                }

                // After a failed pass the joypads keep their previous state rather than being
                // cleared.
                if (exception == false)
                {
                    // The first two remaining devices feed joypad0 and joypad1, and a slot without
                    // a device is cleared so it reads as DISCONNECTED. For example, with one
                    // device left, joypad0 is updated and joypad1 is cleared.
                    if (1 <= dinputDevice.Count)
                    {
                        joypad0.Update(dinputDevice[0]);
                    }
                    else
                    {
                        joypad0.Clear();
                    }

                    if (2 <= dinputDevice.Count)
                    {
                        joypad1.Update(dinputDevice[1]);
                    }
                    else
                    {
                        joypad1.Clear();
                    }

                }
                // A short sleep keeps the loop from spinning without pause.
                Thread.Sleep(1);
            }
        }

        /// <summary>
        /// Timer handler on the UI thread. It relabels the device entries, then moves a latched
        /// press into the focused binding box, and finally releases every latch.
        /// </summary>
        public void UpdateKeyAsign(object sender, EventArgs e)
        {
            string labelXInput = ZalveVo.Properties.Resources.Label_XInputController;
            string labelDirectInput = ZalveVo.Properties.Resources.Label_DirectInputGamePad;

            // Each device entry shows its localized type label, slot number and either the
            // connection suffix or the joypad's device name.
            comboBoxItemXinput0.Content = labelXInput + " #1 " + xinput[0];
            comboBoxItemXinput1.Content = labelXInput + " #2 " + xinput[1];
            comboBoxItemXinput2.Content = labelXInput + " #3 " + xinput[2];
            comboBoxItemXinput3.Content = labelXInput + " #4 " + xinput[3];
            comboBoxItemJoystick0.Content = labelDirectInput + " #1 " + joypad0.GetName();
            comboBoxItemJoystick1.Content = labelDirectInput + " #2 " + joypad1.GetName();

            // Entries containing DISCONNECTED are greyed; a connected XInput slot or a named pad
            // stays black.
            comboBoxItemXinput0.Foreground = comboBoxItemXinput0.Content.ToString().Contains(MainWindow.DISCONNECTED) ? Brushes.Gray : Brushes.Black;
            comboBoxItemXinput1.Foreground = comboBoxItemXinput1.Content.ToString().Contains(MainWindow.DISCONNECTED) ? Brushes.Gray : Brushes.Black;
            comboBoxItemXinput2.Foreground = comboBoxItemXinput2.Content.ToString().Contains(MainWindow.DISCONNECTED) ? Brushes.Gray : Brushes.Black;
            comboBoxItemXinput3.Foreground = comboBoxItemXinput3.Content.ToString().Contains(MainWindow.DISCONNECTED) ? Brushes.Gray : Brushes.Black;
            comboBoxItemJoystick0.Foreground = comboBoxItemJoystick0.Content.ToString().Contains(MainWindow.DISCONNECTED) ? Brushes.Gray : Brushes.Black;
            comboBoxItemJoystick1.Foreground = comboBoxItemJoystick1.Content.ToString().Contains(MainWindow.DISCONNECTED) ? Brushes.Gray : Brushes.Black;

            // Capture applies only when a binding box has focus; otherwise the latched press is
            // discarded at the end of the tick.
            IInputElement keyTarget = FocusManager.GetFocusedElement(this);
            if (keyTarget != null)
            {
                TextBox targetTextbox = keyTarget as TextBox;
                if (padItemList.Contains(targetTextbox))
                {
                    // For the keyboard, a key with an INI name in the table is written as its
                    // culture label and focus moves on. A key with no table entry makes the box
                    // DISABLED in red and beeps.
                    if (MainWindow.DEVICE_TYPE.DEVICE_TYPE_KEYBOARD == deviceType)
                    {
                        if (keyboard.IsUiAsignWait())
                        {
                            // The latched key's enum name is looked up in the table to decide
                            // whether it can be bound.
                            Key ret = keyboard.GetPressKey();

                            if (MainWindow.myKeyboardState.GetNuKeyString(ret.ToString()) != null)
                            {
                                targetTextbox.Text = cultureSetting.GetCurrentCultureKeyStr(ret);

                                if (ret != Key.Tab)
                                {
                                    var focusedElement = Keyboard.FocusedElement as FrameworkElement;
                                    if (focusedElement != null)
                                    {
                                        // Moving focus to the next control lets the user assign
                                        // items one after another.
                                        focusedElement.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
                                    }
                                }
                            }
                            else
                            {
                                // Red is set here directly because tb_TextChanged does not fire
                                // when the box already shows DISABLED.
                                targetTextbox.Text = MainWindow.DISABLED;
                                targetTextbox.Foreground = Brushes.Red;
                                SystemSounds.Beep.Play();
                            }
                        }
                    }
                    else
                    {
                        // Any non-keyboard type that reaches here uses joypad0 for the first pad
                        // and joypad1 otherwise.
                        myJoypadState joypad = (MainWindow.DEVICE_TYPE.DEVICE_TYPE_JOYSTICK0 == deviceType) ? joypad0 : joypad1; 
                        if (joypad.IsUiAsignWait())
                        {
                            // A joypad press arrives as its MY_JOYPAD_KEY name, the same text
                            // Apply writes to the INI.
                            var result = joypad.GetPressKey();

                            if (result != null)
                            {
                                // Setting the text fires tb_TextChanged, which disables any other
                                // box holding the same name.
                                targetTextbox.Text = result;

                                var focusedElement = Keyboard.FocusedElement as FrameworkElement;
                                if (focusedElement != null)
                                {
                                    focusedElement.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
                                }
                            }
                            else
                            {
                                targetTextbox.Text = MainWindow.DISABLED;
                                SystemSounds.Beep.Play();
                            }
                        }
                    }
                }
            }

            // Releasing every latch on each tick lets the polling thread capture again. A press
            // latched while no box had focus, or for another device, is thrown away here.
            keyboard.CompleteUiAsign();
            joypad0.CompleteUiAsign();
            joypad1.CompleteUiAsign();
        }

        /// <summary>
        /// Builds a two-column row with the localized label on the left and a read-only box on the
        /// right. The box name is the INI key and the image suffix, and registering the box in
        /// padItemList lets Load, Apply and the duplicate check see it. IME is disabled and
        /// AcceptsTab is false, so Tab still leaves the box.
        /// </summary>
        private UIElement CreatePadItem(string in_label, string in_name)
        {
            Label label = new Label();
            label.Content = ZalveVo.Properties.Resources.ResourceManager.GetString(in_label);

            TextBox textBox = new TextBox();
            textBox.Name = in_name;
            textBox.TextAlignment = TextAlignment.Center;
            textBox.Margin = new Thickness(3);
            textBox.IsReadOnly = true;
            textBox.GotFocus += new RoutedEventHandler(tb_GotFocus);
            textBox.LostFocus += new RoutedEventHandler(tb_LostFocus);
            textBox.AcceptsTab = false;
            textBox.TextChanged += new TextChangedEventHandler(tb_TextChanged);
            // Set after the TextChanged handler is attached, so the new box is coloured red.
            textBox.Text = DISABLED;
            InputMethod.SetIsInputMethodEnabled(textBox, false);

            padItemList.Add(textBox);

            Grid grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            grid.Children.Add(label);
            grid.Children.Add(textBox);
            Grid.SetColumn(label, 0);
            Grid.SetColumn(textBox, 1);

            DockPanel dockPanel = new DockPanel();
            dockPanel.Margin = new Thickness(0);
            dockPanel.Children.Add(grid);

            return dockPanel;
        }

        /// <summary>
        /// Shows or hides the first image whose name contains "IMAGE_" and whose text after the
        /// first six characters equals buttonName. For example, "IMAGE_BUTTON_L1" yields
        /// "BUTTON_L1". If nothing matches, all images stay unchanged.
        /// </summary>
        private void SetImageVisible(string buttonName, bool visible)
        {
            foreach (Image image in padImageList)
            {
                if (image.Name.Contains("IMAGE_"))
                {
                    string inputName = image.Name.Substring(6);
                    if (inputName == buttonName)
                    {
                        image.Visibility = visible ? System.Windows.Visibility.Visible : System.Windows.Visibility.Hidden;
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Keeps each binding unique. When a box gets a non-DISABLED text, any other box with the
        /// same text becomes DISABLED, which re-enters this handler and only turns that box red.
        /// Load fills boxes in padItemList order, so if two INI keys hold the same value, the later
        /// box keeps it.
        /// </summary>
        private void tb_TextChanged(object sender, TextChangedEventArgs e)
        {
            TextBox textBox = sender as TextBox;
            if (textBox != null)
            {
                if (textBox.Text == DISABLED)
                {
                    textBox.Foreground = Brushes.Red;
                }
                else
                {
                    textBox.Foreground = Brushes.Black;
                    foreach (TextBox other in padItemList)
                    {
                        if ((other != textBox) && (other.Text == textBox.Text))
                        {
                            other.Text = DISABLED;
                        }
                    }
                }
            }

        }

        /// <summary>
        /// A focused box gets a tinted background and its pad picture is shown; tb_LostFocus
        /// reverses both.
        /// </summary>
        private void tb_GotFocus(object sender, RoutedEventArgs e)
        {
            TextBox textBox = sender as TextBox;
            if (textBox != null)
            {
                SetImageVisible(textBox.Name, true);
                textBox.Background = Brushes.AliceBlue;
            }
        }

        private void tb_LostFocus(object sender, RoutedEventArgs e)
        {
            TextBox textBox = sender as TextBox;
            if (textBox != null)
            {
                SetImageVisible(textBox.Name, false);
                textBox.Background = Brushes.White;
            }
        }

        /// <summary>
        /// Builds one row per myCultureEnum member, labelled from myCultureList at the same index.
        /// The combo displays the name column, and its SelectedValue is the enum value.
        /// </summary>
        private void SettingComboBox(ComboBox cb)
        {
            DataTable cultureTable = new DataTable("CultureTable");
            cultureTable.Columns.Add("name", typeof(string));
            cultureTable.Columns.Add("value", typeof(myCultureEnum));
            int numberOfCulture = Enum.GetNames(typeof(myCultureEnum)).Length;
            for (int i = 0; i < numberOfCulture; i++)
            {
                string stringCulture = ZalveVo.Properties.Resources.ResourceManager.GetString(myCultureList[i]);
                cultureTable.Rows.Add(stringCulture, (myCultureEnum)i);
            }

            // ソースを指定します。
            cb.ItemsSource = cultureTable.DefaultView;
            // DisplayMemberPathで表示を指定します。
            cb.DisplayMemberPath = "name";
            // SelectedValuePathで実行時の ComboBox.SelectedValue 値を指定します
            cb.SelectedValuePath = "value";
        }

        /// <summary>
        /// Fills the boxes from the INI section and shows the panels for the current deviceType.
        /// The section is passed in, but the branch is chosen by deviceType, so the two must match.
        /// </summary>
        private void Load(string iniSection)
        {
            switch (deviceType)
            {
                case MainWindow.DEVICE_TYPE.DEVICE_TYPE_JOYSTICK0:
                case MainWindow.DEVICE_TYPE.DEVICE_TYPE_JOYSTICK1:
                    foreach (TextBox textBox in padItemList)
                    {
                        // The buffer holds 255 characters; the Win32 call cuts longer values to
                        // fit.
                        StringBuilder sb = new StringBuilder(255);
                        GetPrivateProfileString(iniSection, textBox.Name, "", sb, (uint)sb.Capacity, iniFilePath);
                        // Values of one character or fewer, including the empty default for a
                        // missing key, and the stored "(Disabled)" all show as DISABLED.
                        textBox.Text = ((sb.ToString().Length > 1) && (sb.ToString() != "(Disabled)")) ? sb.ToString() : MainWindow.DISABLED;
                    }
                    // For pads the config panel is shown and the keyboard description and culture
                    // pull-down are hidden. Each control is null-checked, so Load leaves alone any
                    // that is not assigned.
                    if (panelUnable != null)
                    {
                        panelUnable.Visibility = System.Windows.Visibility.Hidden;
                    }
                    if (panelConfig != null)
                    {
                        panelConfig.Visibility = System.Windows.Visibility.Visible;
                    }
                    if (keyboardSelDesc != null)
                    {
                        keyboardSelDesc.Visibility = System.Windows.Visibility.Hidden;
                    }
                    if (pullDownList != null)
                    {
                        pullDownList.Visibility = System.Windows.Visibility.Hidden;
                    }

                    break;

                case MainWindow.DEVICE_TYPE.DEVICE_TYPE_KEYBOARD:
                    foreach (TextBox textBox in padItemList)
                    {
                        StringBuilder sb = new StringBuilder(255);
                        GetPrivateProfileString(iniSection, textBox.Name, "", sb, (uint)sb.Capacity, iniFilePath);

                        // Keyboard values are INI key names such as "KB_Q". GetDIKey maps them
                        // back to a Key, and any value not in the table, including "(Disabled)",
                        // yields Key.Unknown and so DISABLED.
                        Key result = myKeyboardState.GetDIKey(sb.ToString());
                        string keyLabel = DISABLED;
                        if (result != Key.Unknown) {
                            keyLabel = cultureSetting.GetCurrentCultureKeyStr(result);
                        }
                        textBox.Text = keyLabel;

                    }
                    if (panelUnable != null)
                    {
                        panelUnable.Visibility = System.Windows.Visibility.Hidden;
                    }
                    if (panelConfig != null)
                    {
                        panelConfig.Visibility = System.Windows.Visibility.Visible;
                    }
                    // The keyboard is the only type that shows the culture pull-down, since only
                    // its labels pass through cultureSetting.
                    if (keyboardSelDesc != null)
                    {
                        keyboardSelDesc.Visibility = System.Windows.Visibility.Visible;
                    }
                    if (pullDownList != null)
                    {
                        pullDownList.Visibility = System.Windows.Visibility.Visible;
                    }

                    break;

                // XInput slots read no bindings; the unable panel replaces the config panel.
                default:

                    if (panelUnable != null)
                    {
                        panelUnable.Visibility = System.Windows.Visibility.Visible;
                    }
                    if (panelConfig != null)
                    {
                        panelConfig.Visibility = System.Windows.Visibility.Hidden;
                    }
                    if (keyboardSelDesc != null)
                    {
                        keyboardSelDesc.Visibility = System.Windows.Visibility.Hidden;
                    }
                    if (pullDownList != null)
                    {
                        pullDownList.Visibility = System.Windows.Visibility.Hidden;
                    }

                    break;
            }
        }

        /// <summary>
        /// Writes every box of the current device into iniSection, the counterpart of Load; XInput
        /// types write nothing. It runs on device change, culture change and the Apply button, so
        /// the INI changes before the user confirms, and the backup is what undoes a cancel.
        /// </summary>
        private void Apply(string iniSection)
        {
            switch (deviceType)
            {
                default:
                    break;

                case MainWindow.DEVICE_TYPE.DEVICE_TYPE_JOYSTICK0:
                case MainWindow.DEVICE_TYPE.DEVICE_TYPE_JOYSTICK1:
                    foreach (TextBox textBox in padItemList)
                    {
                        // Joystick bindings are stored as the box text, a MY_JOYPAD_KEY name, or
                        // "(Disabled)" for DISABLED.
                        WritePrivateProfileString(iniSection, textBox.Name, (textBox.Text == DISABLED) ? "(Disabled)" : textBox.Text, iniFilePath);
                    }
                    break;

                case MainWindow.DEVICE_TYPE.DEVICE_TYPE_KEYBOARD:
                    foreach (TextBox textBox in padItemList)
                    {
                        // The box text is turned back into a Key through the current culture and
                        // then into its INI name. Text that maps to no table entry is stored as
                        // "(Disabled)", which Load reads back as DISABLED.
                        Key ret = cultureSetting.GetDIKCode(textBox.Text);

                        string nuKey = MainWindow.myKeyboardState.GetNuKeyString(ret.ToString());
                        if (nuKey != null)
                        {
                            WritePrivateProfileString(iniSection, textBox.Name, nuKey, iniFilePath);
                        }
                        else
                        {
                            WritePrivateProfileString(iniSection, textBox.Name, "(Disabled)", iniFilePath);
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Static flag set only by the Apply button. While it is false, Window_Closing restores the
        /// backup.
        /// </summary>
        private static bool enableSave = false;

        /// <summary>
        /// Removes any old backup, then copies the INI and marks the copy hidden. If there is no
        /// INI yet, no backup exists afterwards.
        /// </summary>
        public void CreateBackup()
        {
            DeleteBackup();

            FileInfo file = new FileInfo(iniFilePath);
            if (file.Exists)
            {
                file.CopyTo(iniBackupFilePath);
                FileAttributes attributes = System.IO.File.GetAttributes(iniBackupFilePath);
                System.IO.File.SetAttributes(iniBackupFilePath, attributes | FileAttributes.Hidden);
            }
        }

        /// <summary>
        /// Restores the startup state: the current INI is deleted, and the backup, if any, is
        /// copied back and removed. With no backup the INI stays deleted, which matches a start
        /// without an INI. Attributes are reset to Normal first so hidden or read-only flags do not
        /// block the delete.
        /// </summary>
        public void ApplyBackup()
        {
            FileInfo file = new FileInfo(iniFilePath);
            if (file.Exists)
            {
                file.Attributes = System.IO.FileAttributes.Normal;
                file.Delete();
            }

            FileInfo backupFile = new FileInfo(iniBackupFilePath);
            if (backupFile.Exists)
            {
                backupFile.Attributes = System.IO.FileAttributes.Normal;
                backupFile.CopyTo(iniFilePath);
                backupFile.Delete();
            }
        }

        /// <summary>
        /// Clears the backup's hidden attribute before deleting it. It runs before each new backup
        /// and after a confirmed Apply.
        /// </summary>
        public void DeleteBackup()
        {
            FileInfo file = new FileInfo(iniBackupFilePath);
            if (file.Exists)
            {
                file.Attributes = System.IO.FileAttributes.Normal;
                file.Delete();
            }
        }

        /// <summary>
        /// The order is: set the flag, save the current device's boxes, drop the backup, then
        /// close. Window_Closing then keeps the INI because enableSave is true.
        /// </summary>
        private void buttonApply_Click(object sender, RoutedEventArgs e)
        {
            enableSave = true;
            Apply(s_iniSectionName[(int)deviceType]);
            DeleteBackup();
            Close();
        }

        /// <summary>
        /// Only closes; Window_Closing undoes the edits by restoring the backup.
        /// </summary>
        private void buttonCancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// deviceType still holds the old device when Apply runs, so the old boxes are saved to the
        /// old section before the switch. Reordering these lines would write them to the new
        /// section.
        /// </summary>
        private void comboBoxDevice_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            Apply(s_iniSectionName[(int)deviceType]);
            deviceType = (MainWindow.DEVICE_TYPE)comboBoxDevice.SelectedIndex;
            Load(s_iniSectionName[(int)deviceType]);
        }

        /// <summary>
        /// Any close other than through the Apply button, including the title-bar button, rolls the
        /// INI back to the startup copy.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (!enableSave)
            {
                ApplyBackup();
            }

        }

        private void Image_ImageFailed(object sender, ExceptionRoutedEventArgs e)
        {

        }

        /// <summary>
        /// Latches one keyboard press at a time. Update on the polling thread records a press and
        /// sets the wait flag, then stops reading until CompleteUiAsign clears the flag from the UI
        /// thread.
        /// </summary>
        class myKeyboardState
        {
            private SharpDX.DirectInput.Keyboard diKeyboard;
            private bool uiAsignWait;
            private KeyboardUpdate state;

            //-------------------------------------------------

            public bool IsUiAsignWait()
            {
                // True from a recorded press until CompleteUiAsign; while it is true, GetPressKey
                // returns that press.
                return uiAsignWait;
            }

            public void CompleteUiAsign()
            {
                uiAsignWait = false;
            }

            public Key GetPressKey()
            {
                return state.Key;
            }

            //-------------------------------------------------

            public void Update()
            {
                // The device is created and acquired on first use, and again after a
                // SharpDXException has set it to null. A buffer of 128 events lets Update read the
                // events since the last read.
                if (diKeyboard == null)
                {
                    diKeyboard = new SharpDX.DirectInput.Keyboard(MainWindow.directInput);
                    if (diKeyboard != null)
                    {
                        diKeyboard.Properties.BufferSize = 128;
                        diKeyboard.Acquire();
                    }
                }

                if (diKeyboard != null && IsUiAsignWait() == false)
                {
                    try
                    {
                        diKeyboard.Poll();

                        KeyboardUpdate[] buff = diKeyboard.GetBufferedData();
                        // Only the newest event of the read is checked. A nonzero Value marks a
                        // press, so a read that ends in a release records nothing.
                        if (0 < buff.Length && buff[buff.Length-1].Value != 0)
                        {
                            state = buff[buff.Length-1];
                            uiAsignWait = true;
                        }
                    }
                    catch (SharpDX.SharpDXException)
                    {
                        // Dropping the device makes the next Update create and acquire a new one.
                        diKeyboard = null;
                    }
                }
            }

            //-------------------------------------------------

            private static string[] s_DIKtoNUIK =
            { 
                null            // 0x00
                , null          // 0x01 DIK_ESCAPE
                , "KB_1"        // 0x02 DIK_1
                , "KB_2"        // 0x03 DIK_2
                , "KB_3"        // 0x04 DIK_3
                , "KB_4"        // 0x05 DIK_4
                , "KB_5"        // 0x06 DIK_5
                , "KB_6"        // 0x07 DIK_6
                , "KB_7"        // 0x08 DIK_7
                , "KB_8"        // 0x09 DIK_8
                , "KB_9"        // 0x0A DIK_9
                , "KB_0"        // 0x0B DIK_0
                , "KB_MINUS"    // 0x0C DIK_MINUS : - on main keyboard'
                , "KB_EQUAL"    // 0x0D DIK_EQUALS
                , "KB_BS"       // 0x0E DIK_BACK : backspace
                , null          // 0x0F DIK_TAB
                , "KB_Q"        // 0x10 DIK_Q
                , "KB_W"        // 0x11 DIK_W
                , "KB_E"        // 0x12 DIK_E
                , "KB_R"        // 0x13 DIK_R
                , "KB_T"        // 0x14 DIK_T
                , "KB_Y"        // 0x15 DIK_Y
                , "KB_U"        // 0x16 DIK_U
                , "KB_I"        // 0x17 DIK_I
                , "KB_O"        // 0x18 DIK_O
                , "KB_P"        // 0x19 DIK_P
                , "KB_LBRACKET" // 0x1A DIK_LBRACKET
                , "KB_RBRACKET" // 0x1B DIK_RBRACKET
                , "KB_ENTER"    // 0x1C DIK_RETURN : Enter on main keyboard
                , "KB_LCTRL"    // 0x1D DIK_LCONTROL
                , "KB_A"        // 0x1E DIK_A
                , "KB_S"        // 0x1F DIK_S
                , "KB_D"        // 0x20 DIK_D
                , "KB_F"        // 0x21 DIK_F
                , "KB_G"        // 0x22 DIK_G
                , "KB_H"        // 0x23 DIK_H
                , "KB_J"        // 0x24 DIK_J
                , "KB_K"        // 0x25 DIK_K 
                , "KB_L"        // 0x26 DIK_L 
                , "KB_SEMICOLON"    // 0x27 DIK_SEMICOLON
                , "KB_QUOTATION"    // 0x28 DIK_APOSTROPHE
                , null              // 0x29 DIK_GRAVE ' accent grave
                , "KB_LSHIFT"       // 0x2A DIK_LSHIFT
                , "KB_BACKSLASH"    // 0x2B DIK_BACKSLASH
                , "KB_Z"            // 0x2C DIK_Z 
                , "KB_X"            // 0x2D DIK_X
                , "KB_C"            // 0x2E DIK_C
                , "KB_V"            // 0x2F DIK_V
                , "KB_B"            // 0x30 DIK_B
                , "KB_N"            // 0x31 DIK_N
                , "KB_M"            // 0x32 DIK_M
                , "KB_COMMA"        // 0x33 DIK_COMMA
                , "KB_PERIOD"       // 0x34 DIK_PERIOD : . on main keyboard
                , "KB_SLASH"        // 0x35 DIK_SLASH : / on main keyboard
                , "KB_RSHIFT"       // 0x36 DIK_RSHIFT
                , "KP_ASTERISK"     // 0x37 DIK_MULTIPLY
                , null              // 0x38 DIK_LMENU : left Alt
                , "KB_SPACE"        // 0x39 DIK_SPACE
                , "KB_CAPS"         // 0x3A DIK_CAPITAL
                , "KB_F1"           // 0x3B DIK_F1
                , "KB_F2"           // 0x3C DIK_F2
                , "KB_F3"           // 0x3D DIK_F3
                , "KB_F4"           // 0x3E DIK_F4
                , "KB_F5"           // 0x3F DIK_F5
                , "KB_F6"           // 0x40 DIK_F6
                , "KB_F7"           // 0x41 DIK_F7
                , "KB_F8"           // 0x42 DIK_F8
                , "KB_F9"           // 0x43 DIK_F9
                , "KB_F10"          // 0x44 DIK_F10
                , "KP_NUMLOCK"      // 0x45 DIK_NUMLOCK
                , "KB_SCROLL"       // 0x46 DIK_SCROLL : scroll lock
                , "KP_7"            // 0x47 DIK_NUMPAD7
                , "KP_8"            // 0x48 DIK_NUMPAD8
                , "KP_9"            // 0x49 DIK_NUMPAD9
                , "KP_MINUS"        // 0x4A DIK_SUBTRACT
                , "KP_4"            // 0x4B DIK_NUMPAD4
                , "KP_5"            // 0x4C DIK_NUMPAD5
                , "KP_6"            // 0x4D DIK_NUMPAD6
                , "KP_PLUS"         // 0x4E DIK_ADD
                , "KP_1"            // 0x4F DIK_NUMPAD1
                , "KP_2"            // 0x50 DIK_NUMPAD2
                , "KP_3"            // 0x51 DIK_NUMPAD3
                , "KP_0"            // 0x52 DIK_NUMPAD0
                , "KP_PERIOD"       // 0x53 DIK_DECIMAL
                , null              // 0x54
                , null              // 0x55
                , null              // 0x56
                , "KB_F11"          // 0x57 DIK_F11
                , "KB_F12"          // 0x58 DIK_F12
                , null              // 0x59
                , null              // 0x5A
                , null              // 0x5B
                , null              // 0x5C
                , null              // 0x5D
                , null              // 0x5E
                , null              // 0x5F
                , null              // 0x60
                , null              // 0x61
                , null              // 0x62
                , null              // 0x63
                , null              // 0x64 DIK_F13
                , null              // 0x65 DIK_F14
                , null              // 0x66 DIK_F15
                , null              // 0x67
                , null              // 0x68
                , null              // 0x69
                , null              // 0x6A
                , null              // 0x6B
                , null              // 0x6C
                , null              // 0x6D
                , null              // 0x6E
                , null              // 0x6F
                , "KB_KANA"         // 0x70 DIK_KANA
                , null              // 0x71
                , null              // 0x72
                , null              // 0x73 DIK_ABNT_C1
                , null              // 0x74
                , null              // 0x75
                , null              // 0x76
                , null              // 0x77
                , null              // 0x78
                , "KB_HENKAN"       // 0x79 DIK_CONVERT
                , null              // 0x7A
                , "KB_MUHENKAN"     // 0x7B DIK_NOCONVERT
                , null              // 0x7C
                , "KB_YEN"          // 0x7D DIK_YEN
                , null              // 0x7E DIK_ABNT_C2
                , null              // 0x7F
                , null              // 0x80
                , null              // 0x81
                , null              // 0x82
                , null              // 0x83
                , null              // 0x84
                , null              // 0x85
                , null              // 0x86
                , null              // 0x87
                , null              // 0x88
                , null              // 0x89
                , null              // 0x8A
                , null              // 0x8B
                , null              // 0x8C
                , null              // 0x8D DIK_NUMPADEQUALS
                , null              // 0x8E
                , null              // 0x8F
                , null              // 0x90
                , null              // 0x91
                , null              // 0x92
                , null              // 0x93
                , "KB_HANZEN"       // 0x94 DIK_KANJI
                , null              // 0x95
                , null              // 0x96
                , null              // 0x97
                , null              // 0x98
                , null              // 0x99
                , null              // 0x9A
                , null              // 0x9B
                , "KP_ENTER"        // 0x9C DIK_NUMPADENTER
                , "KB_RCTRL"        // 0x9D DIK_RCONTROL
                , null              // 0x9E
                , null              // 0x9F
                , null              // 0xA0
                , null              // 0xA1
                , null              // 0xA2
                , null              // 0xA3
                , null              // 0xA4
                , null              // 0xA5
                , null              // 0xA6
                , null              // 0xA7
                , null              // 0xA8
                , null              // 0xA9
                , null              // 0xAA
                , null              // 0xAB
                , null              // 0xAC
                , null              // 0xAD
                , null              // 0xAE
                , null              // 0xAF
                , null              // 0xB0
                , null              // 0xB1
                , null              // 0xB2
                , null              // 0xB3
                , null              // 0xB4
                , "KP_SLASH"        // 0xB5 DIK_DIVIDE
                , null              // 0xB6
                , null              // 0xB7
                , null              // 0xB8
                , null              // 0xB9
                , null              // 0xBA
                , null              // 0xBB
                , null              // 0xBC
                , null              // 0xBD
                , null              // 0xBE
                , null              // 0xBF
                , null              // 0xC0
                , null              // 0xC1
                , null              // 0xC2
                , null              // 0xC3
                , null              // 0xC4
                , "KB_PAUSE"        // 0xC5 DIK_PAUSE
                , null              // 0xC6
                , "KB_HOME"         // 0xC7 DIK_HOME
                , "KB_UP"           // 0xC8 DIK_UP
                , "KB_PAGEUP"       // 0xC9 DIK_PRIOR
                , null              // 0xCA
                , "KB_LEFT"         // 0xCB DIK_LEFT
                , null              // 0xCC
                , "KB_RIGHT"        // 0xCD DIK_RIGHT
                , null              // 0xCE
                , "KB_END"          // 0xCF DIK_END
                , "KB_DOWN"         // 0xD0 DIK_DOWN
                , "KB_PAGEDOWN"     // 0xD1 DIK_NEXT
                , "KB_INSERT"       // 0xD2 DIK_INSERT
                , "KB_DELETE"       // 0xD3 DIK_DELETE
                , null              // 0xD4
                , null              // 0xD5
                , null              // 0xD6
                , null              // 0xD7
                , null              // 0xD8
                , null              // 0xD9
                , null              // 0xDA
                , null              // 0xDB
                , null              // 0xDC
                , null              // 0xDD
                , null              // 0xDE
                , null              // 0xDF
                , null              // 0xE0
                , null              // 0xE1
                , null              // 0xE2
                , null              // 0xE3
                , null              // 0xE4
                , null              // 0xE5
                , null              // 0xE6
                , null              // 0xE7
                , null              // 0xE8
                , null              // 0xE9
                , null              // 0xEA
                , null              // 0xEB
                , null              // 0xEC
                , null              // 0xED
            };

            /// <summary>
            /// Parses a Key enum name and uses the Key's numeric value as an index into
            /// s_DIKtoNUIK. It returns null for an unparsable name and for keys whose entry is
            /// null, such as 0x0F in the table; UpdateKeyAsign and Apply treat null as unbindable.
            /// </summary>
            public static string GetNuKeyString(string inputKey)
            {
                Key key;
                if (Enum.TryParse(inputKey, out key))
                {
                    return s_DIKtoNUIK[(int)key];
                }
                return null;
            }

            /// <summary>
            /// Reverse lookup that returns the first index whose entry equals inputKey, cast to
            /// Key, or Key.Unknown when no entry matches.
            /// </summary>
            public static Key GetDIKey(string inputKey)
            {
                for (int i = 0; i < s_DIKtoNUIK.Length; i++)
                {
                    if (inputKey == s_DIKtoNUIK[i])
                    {
                        return (Key)i;
                    }
                }
                return Key.Unknown;
            }
        }

        /// <summary>
        /// Tracks one DirectInput pad as a 32-bit mask of MY_JOYPAD_KEY bits and latches a newly
        /// set bit the way myKeyboardState does. The mask is rebuilt on each poll and compared with
        /// the previous one, so a held input is reported only once.
        /// </summary>
        class myJoypadState
        {
            /// <summary>
            /// Each value is a bit index in nowKey and oldKey: axis directions use bits 0 to 11 in
            /// plus and minus pairs, the hat bits 12 to 15, and buttons bits 16 to 31. The names
            /// are the texts stored in the INI.
            /// </summary>
            private enum MY_JOYPAD_KEY
            {
                X_POSI   = 0,
                X_NEGA   = 1,
                Y_POSI   = 2,
                Y_NEGA   = 3,
                Z_POSI   = 4,
                Z_NEGA   = 5,
                ROT_X_POSI = 6,
                ROT_X_NEGA = 7,
                ROT_Y_POSI = 8,
                ROT_Y_NEGA = 9,
                ROT_Z_POSI = 10,
                ROT_Z_NEGA = 11,
                POV_DIR0 = 12,
                POV_DIR1 = 13,
                POV_DIR2 = 14,
                POV_DIR3 = 15,
                BUTTON_0 = 16,
                BUTTON_1 = 17,
                BUTTON_2 = 18,
                BUTTON_3 = 19,
                BUTTON_4 = 20,
                BUTTON_5 = 21,
                BUTTON_6 = 22,
                BUTTON_7 = 23,
                BUTTON_8 = 24,
                BUTTON_9 = 25,
                BUTTON_10 = 26,
                BUTTON_11 = 27,
                BUTTON_12 = 28,
                BUTTON_13 = 29,
                BUTTON_14 = 30,
                BUTTON_15 = 31,
            };

            /// <summary>
            /// Device opened for guid; null when no pad is attached or after an error.
            /// </summary>
            private SharpDX.DirectInput.Joystick diJoystick;
            private Guid guid = Guid.Empty;
            private String name = MainWindow.DISCONNECTED;
            /// <summary>
            /// Input masks from this poll and the one before, compared by GetPressKey.
            /// </summary>
            private uint nowKey = 0;
            private uint oldKey = 0;
            private bool uiAsignWait = false;

            //-------------------------------------------------

            public string GetName()
            {
                return this.name;
            }

            public bool IsUiAsignWait()
            {
                return uiAsignWait;
            }

            public void CompleteUiAsign()
            {
                uiAsignWait = false;
            }

            /// <summary>
            /// Returns to the disconnected state by disposing any open device and zeroing both
            /// masks and the latch, so the next Update reopens the pad.
            /// </summary>
            public void Clear()
            {
                guid = System.Guid.Empty;
                name = MainWindow.DISCONNECTED;
                diJoystick?.Dispose();
                diJoystick = null;
                nowKey = 0;
                oldKey = 0;
                uiAsignWait = false;
            }

            public void Update(SharpDX.DirectInput.DeviceInstance device)
            {
                // The slot is reopened when a different device takes it, the device was dropped,
                // or none has been opened. For example, if joypad0's pad is unplugged, the second
                // pad moves to index 0, its guid differs and it is reopened here.
                if (device.InstanceGuid != guid || diJoystick == null || guid == System.Guid.Empty)
                {
                    Clear();
                    guid = device.InstanceGuid;
                    name = device.InstanceName;
                    diJoystick = new SharpDX.DirectInput.Joystick(MainWindow.directInput, guid);
                    diJoystick.Properties.BufferSize = 128;
                    diJoystick.Acquire();
                }

                // While a press waits, the state is not read, so both masks stay frozen until
                // CompleteUiAsign.
                if (diJoystick != null && IsUiAsignWait() == false)
                {
                    try
                    {
                        diJoystick.Poll();

                        updateKeystate(diJoystick.GetCurrentState());

                        // GetPressKey reports only newly set bits, so only a change that adds an
                        // input latches.
                        if (GetPressKey() != null)
                        {
                            uiAsignWait = true;
                        }
                    }
                    catch (SharpDX.SharpDXException)
                    {
                        // Any SharpDX error clears the slot, and the next pass reopens it.
                        Clear();
                    }
                }
            }

            /// <summary>
            /// Saves the previous mask, then rebuilds nowKey from the first 16 buttons, the first
            /// hat and six axes.
            /// </summary>
            private void updateKeystate(JoystickState state)
            {
                //-------------------------------------------------
                // store old state
                oldKey = nowKey;

                //-------------------------------------------------
                // reset now key state
                nowKey = 0;

                //-------------------------------------------------

                for (int i = 0; i < 16; i++)
                {
                    // Button i sets bit 16 + i; for example button 3 sets bit 19, BUTTON_3.
                    if (state.Buttons[i])
                    {
                        Debug.WriteLine("button " + i);
                        nowKey |= 1u << ((int)MY_JOYPAD_KEY.BUTTON_0 + i);
                    }
                }

                // A negative hat reading means centred and sets nothing. Otherwise dividing by
                // 9000 gives the direction index, so 18000 gives 2, bit 14, POV_DIR2. Readings
                // between two directions round down, so 4500 gives POV_DIR0.
                if (state.PointOfViewControllers[0] >= 0)
                {
                    Debug.WriteLine("pov " + state.PointOfViewControllers[0]/9000);
                    nowKey |= 1u << ((int)MY_JOYPAD_KEY.POV_DIR0 + state.PointOfViewControllers[0] / 9000);
                }

                // Each axis is centred on 32767 and scaled to about -1..1. For example, X = 57343
                // gives 24576 / 32767 ≈ 0.75, and X = 0 gives -1.
                float x  = (state.X -32767) / 32767.0f;
                float y  = (state.Y -32767) / 32767.0f;
                float z  = (state.Z -32767) / 32767.0f;
                float rx = (state.RotationX -32767) / 32767.0f;
                float ry = (state.RotationY -32767) / 32767.0f;
                float rz = (state.RotationZ -32767) / 32767.0f;

                // Each mask tests the axis pair's two bits in the previous mask: 0x03 for X, 0x0C
                // for Y, and so on up to 0xC00 for rotation Z.
                bool xNow  = ((oldKey & 0x03) != 0);
                bool yNow  = ((oldKey & 0x0C) != 0);
                bool zNow  = ((oldKey & 0x30) != 0);
                bool xrNow = ((oldKey & 0xC0) != 0);
                bool yrNow = ((oldKey & 0x300) != 0);
                bool zrNow = ((oldKey & 0xC00) != 0);


                // This is hysteresis: an axis must pass 0.75 to turn on, but once on it stays on
                // until it falls to 0.25. A stick resting near the threshold therefore does not
                // produce repeated new presses. Example: with X off before, x = 0.5 sets nothing;
                // with X on before, x = 0.5 keeps X_POSI set.
                if (Math.Abs(x) > (xNow ? 0.25f : 0.75f))
                {
                    Debug.WriteLine("X " + ((x >= 0) ? "(+)" : "(-)"));
                    nowKey |= 1u << (int)((x >= 0) ? MY_JOYPAD_KEY.X_POSI : MY_JOYPAD_KEY.X_NEGA);
                }

                if (Math.Abs(y) > (yNow ? 0.25f : 0.75f))
                {
                    Debug.WriteLine("Y " + ((y >= 0) ? "(+)" : "(-)"));
                    nowKey |= 1u << (int)((y >= 0) ? MY_JOYPAD_KEY.Y_POSI : MY_JOYPAD_KEY.Y_NEGA);
                }

                if (Math.Abs(z) > (zNow ? 0.25f : 0.75f))
                {
                    Debug.WriteLine("Z " + ((z >= 0) ? "(+)" : "(-)"));
                    nowKey |= 1u << (int)((z >= 0) ? MY_JOYPAD_KEY.Z_POSI : MY_JOYPAD_KEY.Z_NEGA);
                }

                if (Math.Abs(rx) > (xrNow ? 0.25f : 0.75f))
                {
                    Debug.WriteLine("Rx " + ((rx >= 0) ? "(+)" : "(-)"));
                    nowKey |= 1u << (int)((rx >= 0) ? MY_JOYPAD_KEY.ROT_X_POSI : MY_JOYPAD_KEY.ROT_X_NEGA);
                }

                if (Math.Abs(ry) > (yrNow ? 0.25f : 0.75f))
                {
                    Debug.WriteLine("Ry " + ((ry >= 0) ? "(+)" : "(-)"));
                    nowKey |= 1u << (int)((ry >= 0) ? MY_JOYPAD_KEY.ROT_Y_POSI : MY_JOYPAD_KEY.ROT_Y_NEGA);
                }

                if (Math.Abs(rz) > (zrNow ? 0.25f : 0.75f))
                {
                    Debug.WriteLine("Rz " + ((rz >= 0) ? "(+)" : "(-)"));
                    nowKey |= 1u << (int)((rz >= 0) ? MY_JOYPAD_KEY.ROT_Z_POSI : MY_JOYPAD_KEY.ROT_Z_NEGA);
                }
            }

            /// <summary>
            /// nowKey &amp; (nowKey ^ oldKey) keeps bits that are set now but were not set before,
            /// and the lowest such bit's name is returned. Example: oldKey has bit 16 and nowKey
            /// has bits 16 and 17, so the result is bit 17, "BUTTON_1". Releases and held inputs
            /// give null.
            /// </summary>
            public string GetPressKey()
            {
                uint result = nowKey & (nowKey ^ oldKey);

                if (result != 0)
                {
                    for (int i = 0; i < 32; i++)
                    {
                        if ((result & (1u << i)) != 0)
                        {
                            Debug.WriteLine("press : " + ((MY_JOYPAD_KEY)i).ToString());
                            
                            return ((MY_JOYPAD_KEY)i).ToString();
                        }
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// The order must match comboBoxDevice's items, since the selected index is cast to this
        /// type. It must also match s_iniSectionName, which this type indexes.
        /// </summary>
        private enum DEVICE_TYPE
        {
              DEVICE_TYPE_XINPUT0
            , DEVICE_TYPE_XINPUT1
            , DEVICE_TYPE_XINPUT2
            , DEVICE_TYPE_XINPUT3
            , DEVICE_TYPE_JOYSTICK0
            , DEVICE_TYPE_JOYSTICK1
            , DEVICE_TYPE_KEYBOARD
        };

        /// <summary>
        /// Pairs a label resource key with the box name that serves as INI key and image suffix.
        /// </summary>
        private struct PAD_ITEM
        {
            public string label;
            public string name;

            public PAD_ITEM(string in_label, string in_name)
            {
                this.label = in_label;
                this.name = in_name;
            }
        };
    }
}
