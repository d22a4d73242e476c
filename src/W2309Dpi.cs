using System;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
namespace SchiesssportManagerW
{
    /// <summary>
    /// Control.DeviceDpi, read in a method of its own: Mono's Windows Forms lacks the property and
    /// fails a method that names it, so there the classic 96 dpi is returned.
    /// </summary>
    internal static class W2309Dpi
    {
        internal static int Of(Control control)
        {
            try { return Read(control); }
            catch (MissingMethodException) { return 96; }
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static int Read(Control control) { return control.DeviceDpi; }
    }
}
