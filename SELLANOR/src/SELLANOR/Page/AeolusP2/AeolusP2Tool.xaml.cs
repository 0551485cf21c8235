/*
 * A WPF control that shows fan quantity levels for ports 1 to 4, each as a row of six check boxes.
 * When it becomes visible it reads the four saved quantities from the shared AeolusP2Light object
 * in the application properties, redraws every row and reports each value through the hook
 * delegate. Clicking a check box takes its Tag as the new quantity, redraws that port's row and
 * calls hook again. SetFan invokes hook directly, so the owner must assign hook before the control
 * is shown or clicked.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using SELLANOR.Page.AeolusP2;

namespace SELLANOR.Page.AeolusP2
{
    /// <summary>
    /// AeolusP2Tool.xaml 的互動邏輯
    /// AeolusP2Tool.xaml 的互动逻辑
    /// </summary>
    public partial class AeolusP2Tool : UserControl
    {
        /// <summary>
        /// Read once in the constructor and again each time the control becomes visible.
        /// </summary>
        private AeolusP2Light aeolusP2Light;
        private Main winmain;
        //---------------風扇事件---
        public HookQuantity hook;
        /// <summary>
        /// Receives the port number (1 to 4) and the quantity chosen for it.
        /// </summary>
        public delegate void HookQuantity(int port, byte quantity);

        /*讀出記錄*/
        public byte BeforeFanQuantity1 = 3;
        public byte BeforeFanQuantity2 = 3;
        public byte BeforeFanQuantity3 = 3;
        public byte BeforeFanQuantity4 = 3;
        /*讀出記錄*/
        public AeolusP2Tool()
        {
            InitializeComponent();
            // Both objects come from App.Current.Properties by key, so whoever sets those keys
            // must do so before this control is constructed.
            winmain = (Main)App.Current.Properties["winmain"];
            aeolusP2Light = (AeolusP2Light)App.Current.Properties["aeolusP2Light"];
        }
        /// <summary>
        /// UI 顯示值改變事件
        /// </summary>
        private void UserControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            Console.WriteLine(string.Format("{0}: AeolusP2Tool: VisibleChanged {1} -> {2}",
                GallaRo.OEMManager.Current.APP_NAME, (bool)e.OldValue, (bool)e.NewValue));
            if ((bool)e.NewValue)
            {
                // Fetched again on each show, so the quantities come from whatever object is
                // stored under the key at that moment.
                aeolusP2Light = (AeolusP2Light)App.Current.Properties["aeolusP2Light"];
                BeforeFanQuantity1 = aeolusP2Light.Ud_Quantity_1;
                BeforeFanQuantity2 = aeolusP2Light.Ud_Quantity_2;
                BeforeFanQuantity3 = aeolusP2Light.Ud_Quantity_3;
                BeforeFanQuantity4 = aeolusP2Light.Ud_Quantity_4;
                // SetFan keeps its default b = true here, so showing the control also sends all
                // four quantities through hook, in port order 1 to 4.
                SetFan(1, BeforeFanQuantity1);
                SetFan(2, BeforeFanQuantity2);
                SetFan(3, BeforeFanQuantity3);
                SetFan(4, BeforeFanQuantity4);
            }
        }
        /// <summary>
        /// 退出button
        /// </summary>
        private void Button_Click_Exit(object sender, RoutedEventArgs e)
        {
            // Gives control back to the main window with argument 1.
            winmain.ToolPage(1);
        }



        /*port1*/
        private void CheckBox_FanP11_Click(object sender, RoutedEventArgs e)
        {
            // The Tag is the quantity that box stands for; for example, a Tag of "4" gives
            // SetFan(1, 4), which checks the first four boxes of row 1.
            int i = Convert.ToInt32(((CheckBox)sender).Tag);
            SetFan(1, i);

        }


        /// <summary>
        /// With b false the row is only redrawn and hook is skipped; every call in this class uses
        /// the default true.
        /// </summary>
        private void SetFan(int port,int Q, bool b = true)
        {
            // This empty panel is only a placeholder; for a port outside 1 to 4 it is kept, and
            // reading Children[0] then throws ArgumentOutOfRangeException.
            StackPanel spane = new StackPanel();
            void CheckRow()
            {
                if (port == 1)
                {
                    spane = StackPanelPort1;
                }
                if (port == 2)
                {
                    spane = StackPanelPort2;
                }
                if (port == 3)
                {
                    spane = StackPanelPort3;
                }
                if (port == 4)
                {
                    spane = StackPanelPort4;
                }
                // Each port panel must hold at least six children, and the first six must be
                // CheckBoxes in level order.
                CheckBox c0 = (CheckBox)spane.Children[0];
                CheckBox c1 = (CheckBox)spane.Children[1];
                CheckBox c2 = (CheckBox)spane.Children[2];
                CheckBox c3 = (CheckBox)spane.Children[3];
                CheckBox c4 = (CheckBox)spane.Children[4];
                CheckBox c5 = (CheckBox)spane.Children[5];
                // A quantity Q from 1 to 6 checks the first Q boxes and clears the rest, so Q = 3
                // checks c0 to c2 and clears c3 to c5. Any other Q leaves the boxes as they are,
                // but hook is still called.
                if (Q == 1)
                {
                    c0.IsChecked = true;
                    c1.IsChecked = false;
                    c2.IsChecked = false;
                    c3.IsChecked = false;
                    c4.IsChecked = false;
                    c5.IsChecked = false;
                }
                if (Q == 2)
                {
                    c0.IsChecked = true;
                    c1.IsChecked = true;
                    c2.IsChecked = false;
                    c3.IsChecked = false;
                    c4.IsChecked = false;
                    c5.IsChecked = false;
                }
                if (Q == 3)
                {
                    c0.IsChecked = true;
                    c1.IsChecked = true;
                    c2.IsChecked = true;
                    c3.IsChecked = false;
                    c4.IsChecked = false;
                    c5.IsChecked = false;
                }
                if (Q == 4)
                {
                    c0.IsChecked = true;
                    c1.IsChecked = true;
                    c2.IsChecked = true;
                    c3.IsChecked = true;
                    c4.IsChecked = false;
                    c5.IsChecked = false;
                }
                if (Q == 5)
                {
                    c0.IsChecked = true;
                    c1.IsChecked = true;
                    c2.IsChecked = true;
                    c3.IsChecked = true;
                    c4.IsChecked = true;
                    c5.IsChecked = false;
                }
                if (Q == 6)
                {
                    c0.IsChecked = true;
                    c1.IsChecked = true;
                    c2.IsChecked = true;
                    c3.IsChecked = true;
                    c4.IsChecked = true;
                    c5.IsChecked = true;
                }
                

            }
            CheckRow();
            if (!b)
            {
                return;
            }
            // Convert.ToByte throws OverflowException if Q is below 0 or above 255.
            hook(port, Convert.ToByte(Q));
        }

        /// <summary>
        /// Ports 2, 3 and 4 use the same pattern as port 1, each reading the quantity from the
        /// clicked box's Tag.
        /// </summary>
        private void CheckBox_FanP2_Click(object sender, RoutedEventArgs e)
        {
            int i = Convert.ToInt32(((CheckBox)sender).Tag);
            SetFan(2, i);
        }
        private void CheckBox_FanP3_Click(object sender, RoutedEventArgs e)
        {
            int i = Convert.ToInt32(((CheckBox)sender).Tag);
            SetFan(3, i);
        }
        private void CheckBox_FanP4_Click(object sender, RoutedEventArgs e)
        {
            int i = Convert.ToInt32(((CheckBox)sender).Tag);
            SetFan(4, i);
        }
    }
}
