/*
 * Checks MainForm by reaching its private fields and event handlers through reflection, with a
 * real UpdateManager joined to the form as in Program.Main. One test checks the icon and the
 * title, and that closing is not cancelled while no update runs. The other feeds devices straight
 * to AppendDevice and follows the list's order through column clicks.
 */
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

// The device tests bind the same loopback ports, so no two tests run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DZRUpdater.Tests
{
    public class MainFormTests
    {
        /// <summary>
        /// GetField gives null for a name MainForm lacks, so a renamed field ends in a
        /// NullReferenceException rather than a wrong value.
        /// </summary>
        static T Field<T>(MainForm form, string name)
        {
            return (T)typeof(MainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
        }

        static void ClickColumn(MainForm form, int column)
        {
            // The handler is invoked directly with a null sender, so only the column index in the
            // event arguments reaches it.
            typeof(MainForm).GetMethod("ListViewDeviceInfo_ColumnClick", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(form, new object[] { null, new ColumnClickEventArgs(column) });
        }

        static string[] Ids(ListView list)
        {
            return list.Items.Cast<ListViewItem>().Select(item => item.Text).ToArray();
        }

        [Fact]
        public void MainFormShowsItsIconAndTitleAndClosesWhenNoUpdateRuns()
        {
            using (UpdateManager manager = new UpdateManager())
            using (MainForm form = new MainForm(manager))
            {
                manager.SetForm(form);
                Assert.Equal(16, form.Icon.Width);
                Assert.Equal("DZR Firmware Updater V1.10", form.Text);

                // Cancel starts false; the handler would have to set it to keep the form open.
                FormClosingEventArgs closing = new FormClosingEventArgs(CloseReason.UserClosing, false);
                typeof(MainForm).GetMethod("MainForm_FormClosing", BindingFlags.NonPublic | BindingFlags.Instance)
                    .Invoke(form, new object[] { null, closing });
                Assert.False(closing.Cancel);
            }
        }

        [Fact]
        public void DeviceListSortsByModelThenByHexIdAndTogglesOnColumnClicks()
        {
            using (UpdateManager manager = new UpdateManager())
            using (MainForm form = new MainForm(manager))
            {
                manager.SetForm(form);
                form.AppendDevice(new DeviceInfo { ID = "9", ModelName = "DZR-1", IPAddress = "127.0.0.9", MacAddress = "09" });
                form.AppendDevice(new DeviceInfo { ID = "1A", ModelName = "DZR-1", IPAddress = "127.0.0.10", MacAddress = "1A" });
                form.AppendDevice(new DeviceInfo { ID = "2", ModelName = "ABC", IPAddress = "127.0.0.2", MacAddress = "02" });
                ListView list = Field<ListView>(form, "m_listViewDeviceInfo");

                // Sorted by model, then by ID read as hex: ABC comes first, and 9 (value 9)
                // precedes 1A (value 26), an order that plain text comparison would reverse.
                Assert.Equal(new[] { "2", "9", "1A" }, Ids(list));
                Assert.Equal("(3)", Field<Label>(form, "m_labelDeviceCount").Text);

                ClickColumn(form, 0);
                Assert.Equal(new[] { "2", "9", "1A" }, Ids(list));
                // A second click on the sorted column reverses the order; the first click kept the
                // ascending order already shown.
                ClickColumn(form, 0);
                Assert.Equal(new[] { "1A", "9", "2" }, Ids(list));
                ClickColumn(form, 5);
                Assert.Equal(new[] { "1A", "9", "2" }, Ids(list));
            }
        }
    }
}
