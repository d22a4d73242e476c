using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

/// <summary>
/// Shared by the tests: a timer on the UI thread hands the windows the program opens to answer, which
/// returns true when a window is done with (its text then goes to Seen); and reflection on private members.
/// </summary>
internal sealed class ModalDialogs : IDisposable
{
    internal const BindingFlags AnyMember = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

    internal readonly List<string> Seen = new List<string>();
    /// <summary>Which open windows are handed on.</summary>
    internal Func<Form, bool> Takes = f => f.Modal && f.Visible;
    /// <summary>NewOnly: not those open at the start. EachWindow: all of them, else the topmost (PastAnswered: the topmost not yet done with).</summary>
    internal bool NewOnly, EachWindow, PastAnswered;
    /// <summary>Hands the windows on at every tick and keeps none as done with.</summary>
    internal bool Repeat;
    /// <summary>Once a message box was handed on, closes the other windows handed on at each tick.</summary>
    internal bool CloseAfterMessage;
    /// <summary>After so many ticks, closes every window opened since the start (0: never).</summary>
    internal int StrayTicks;
    internal Func<Form, string> Describe = f => f.Text + " | " + MessageText(f);
    internal int Interval { set { timer.Interval = value; } }

    private readonly Timer timer = new Timer { Interval = 150 };
    private readonly HashSet<Form> before = new HashSet<Form>(Application.OpenForms.Cast<Form>());
    private readonly HashSet<Form> done = new HashSet<Form>();
    private readonly Func<Form, string, bool> answer;
    private int ticks;

    internal ModalDialogs(Func<Form, string, bool> answer)
    {
        this.answer = answer;
        timer.Tick += delegate { Tick(); };
        timer.Start();
    }

    private void Tick()
    {
        if (StrayTicks > 0 && ++ticks > StrayTicks) foreach (Form stray in Application.OpenForms.Cast<Form>().Where(f => !before.Contains(f)).ToList()) stray.Close();
        IEnumerable<Form> forms = Application.OpenForms.Cast<Form>().Where(f => Takes(f) && !(NewOnly && before.Contains(f)));
        if (!EachWindow) forms = forms.Where(f => !(PastAnswered && done.Contains(f))).Reverse().Take(1);
        foreach (Form form in forms.ToList())
        {
            if (done.Contains(form)) continue;
            string text = Describe(form);
            if (answer(form, text) && !Repeat) { done.Add(form); Seen.Add(text); }
        }
        if (CloseAfterMessage && done.Any(IsMessageBox))
            foreach (Form form in done.Where(f => !IsMessageBox(f) && !f.IsDisposed && f.Visible).ToList()) form.BeginInvoke(new Action(form.Close));
    }

    public void Dispose() { timer.Stop(); timer.Dispose(); }

    internal static IEnumerable<Control> Descendants(Control root)
    {
        foreach (Control child in root.Controls)
        {
            yield return child;
            foreach (Control grandchild in Descendants(child)) yield return grandchild;
        }
    }

    internal static bool IsMessageBox(Form form) { return form.GetType().Name.Contains("MessageBox"); }

    /// <summary>The text of a Mono message box, null for other windows.</summary>
    internal static string MessageText(Form form)
    {
        FieldInfo field = form.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic);
        return field == null ? null : Convert.ToString(field.GetValue(form));
    }

    /// <summary>The values of the target's string fields.</summary>
    internal static IEnumerable<string> Strings(object target, BindingFlags flags)
    {
        return target.GetType().GetFields(flags).Where(f => f.FieldType == typeof(string)).Select(f => (string)f.GetValue(target));
    }

    /// <summary>Clicks (queued) the button with this text, enabled or not.</summary>
    internal static bool Click(Form form, string text) { return Push(form, false, text); }

    /// <summary>Clicks (queued) the first enabled button among these texts.</summary>
    internal static bool Press(Form form, params string[] texts) { return Push(form, true, texts); }

    private static bool Push(Form form, bool enabledOnly, params string[] texts)
    {
        foreach (string text in texts)
        {
            Button button = Descendants(form).OfType<Button>().FirstOrDefault(b => (b.Enabled || !enabledOnly) && b.Text.Replace("&", "") == text);
            if (button != null) { form.BeginInvoke(new Action(button.PerformClick)); return true; }
        }
        return false;
    }

    internal static bool IsFileDialog(Form form) { return FileName(form) != null && Descendants(form).OfType<Button>().Any(b => b.Text.Replace("&", "") == "Open" || b.Text.Replace("&", "") == "Save"); }

    /// <summary>Types the path into a file dialog and presses Open or Save.</summary>
    internal static bool ChooseFile(Form form, string path)
    {
        ComboBox name = FileName(form);
        if (name == null) return false;
        name.Text = path;
        return Press(form, "Open", "Save");
    }

    private static ComboBox FileName(Form form) { return Descendants(form).OfType<ComboBox>().FirstOrDefault(c => c.DropDownStyle == ComboBoxStyle.DropDown); }

    /// <summary>Calls a method of the object (or a static one of the type given) by name and argument count.</summary>
    internal static object Call(object target, string name, params object[] args)
    {
        Type type = target as Type ?? target.GetType();
        MethodInfo method = type.GetMethods(AnyMember).First(m => m.Name == name && m.GetParameters().Length == args.Length);
        try { return method.Invoke(target is Type ? null : target, args); }
        catch (TargetInvocationException ex) { throw ex.InnerException; }
    }

    internal static object Get(object target, string field) { return target.GetType().GetField(field, AnyMember).GetValue(target); }

    internal static void Set(object target, string field, object value) { target.GetType().GetField(field, AnyMember).SetValue(target, value); }
}
