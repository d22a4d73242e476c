using System;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
namespace SchiesssportManagerW
{
    /// <summary>
    /// Control.DeviceDpi and Form.DpiChanged, used in methods of their own: Mono's Windows Forms
    /// lacks both and fails a method that names them, so there the classic 96 dpi is used.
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

        /// <summary>Runs changed on the form's DpiChanged until the returned action detaches it;
        /// Mono has no such event, and there nothing is attached.</summary>
        internal static Action OnChanged(Form form, Action changed)
        {
            try { return Attach(form, changed); }
            catch (TypeLoadException) { return delegate { }; }
            catch (MissingMethodException) { return delegate { }; }
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static Action Attach(Form form, Action changed)
        {
            DpiChangedEventHandler handler = (a, b) => changed();
            form.DpiChanged += handler;
            return () => form.DpiChanged -= handler;
        }
    }
}
