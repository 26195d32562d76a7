/*
 * Tests App_string's CRC and byte helpers and controlAdd's placement, without needing a port or a
 * device. The assembly attribute turns off parallel test runs for the whole test assembly, so the
 * Bench tests never run their forms and ptys at the same time.
 */
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace A600_4G_01_debugger
{
    public class RulesTests
    {
        App_string stringHandle = new App_string();

        [Fact]
        public void Crc16IsModbus()
        {
            byte[] data = Encoding.ASCII.GetBytes("123456789xx");
            // 0x4B37 is the CRC-16/MODBUS check value for "123456789". The trailing "xx" shows
            // that only the first len bytes are counted.
            Assert.Equal(0x4B37, stringHandle.CRC16(data, 9));
        }

        [Fact]
        public void BytesSetAndCopyTouchOnlyTheirRegion()
        {
            byte[] dst = { 1, 1, 1, 1, 1, 1 };
            stringHandle.bytesSet(dst, 1, 3, 0);
            Assert.Equal(new byte[] { 1, 0, 0, 0, 1, 1 }, dst);
            stringHandle.bytesCopy(dst, 2, new byte[] { 7, 8, 9, 5 }, 1, 3);
            Assert.Equal(new byte[] { 1, 0, 8, 9, 5, 1 }, dst);
        }

        [Fact]
        public void ControlAddPlacesAtOffsetAndKeepsZeroSizes()
        {
            controlAdd ctlAdd = new controlAdd();
            Form parent = new Form();
            Label reference = new Label();
            reference.Location = new Point(30, 40);

            TextBox box = new TextBox();
            box.Width = 77;
            // The offsets give (30+5, 40+6) = (35, 46), and a width and height of zero leave the
            // box's 77-pixel width alone.
            ctlAdd.Add(reference, box, 5, 6, 0, 0, "x", parent);
            Assert.Equal(new Point(35, 46), box.Location);
            Assert.Equal(77, box.Width);
            Assert.Same(parent, box.Parent);

            Label lab = new Label();
            lab.Size = new Size(11, 12);
            // A negative offset moves the label left to x 20. With this overload given true, the
            // 200x50 passed in does not change the label's size.
            ctlAdd.Add(reference, lab, -10, 0, 200, 50, "y", true, parent);
            Assert.Equal(new Point(20, 40), lab.Location);
            Assert.Equal(new Size(11, 12), lab.Size);
        }
    }
}
