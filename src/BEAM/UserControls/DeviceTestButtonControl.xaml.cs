/*
 * Code-behind for a user control that only loads its XAML layout and adds no state or logic of its
 * own.
 */
using System.Windows;
using System.Windows.Controls;

using BEAM.FactoryTest.Models;
namespace BEAM.UserControls
{
    /// <summary>
    /// Interaction logic for DeviceTestButtonControl.xaml
    /// </summary>
    public partial class DeviceTestButtonControl : UserControl
    {
        public DeviceTestButtonControl()
        {
            InitializeComponent();
        }
    }
}
