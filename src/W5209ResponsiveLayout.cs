/*
 * Adapts WinForms control trees so forms stay readable as they resize or change DPI. Attach
 * registers each form once, switches it to DPI scaling, decides whether the form scrolls, and
 * re-runs Apply when the form resizes or gets new controls. Apply walks the tree depth-first: it
 * shrinks each control's font, margin, padding and minimum size by 5% once, then applies
 * type-specific rules to labels, buttons, editors, flow panels, grids and tables. Subtrees
 * registered with PreserveReadableLayout are skipped by that walk, and BindReadableScoringFields
 * sizes them by measuring their text instead. BindWrappedFlowHeight keeps a wrapping flow panel
 * tall enough for its wrapped rows. Per-control state lives in ConditionalWeakTable maps keyed by
 * control, and a static flag stops Apply from re-entering itself.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.Reflection;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.ComponentModel;
using System.Security.Cryptography;
using System.Linq.Expressions;
using System.Runtime.Remoting;
using System.Drawing.Printing;
using System.IO.Compression;
using System.Runtime.CompilerServices;

namespace SchiesssportManagerW
{
    internal static partial class W500Localization
	{
		private sealed class OriginalTextState
		{
			public string Text;
		}

		/// <summary>
		/// Has no members, so an instance can serve only as an identity object.
		/// </summary>
		private sealed class FormattingMarker
		{
		}

		/// <summary>
		/// Holds its control through a WeakReference, so a binding alone does not keep that control
		/// from being collected.
		/// </summary>
		private sealed class ToolTipBinding
		{
			public ToolTip ToolTip;
			public WeakReference Control;
			public string OriginalText;
		}

		private sealed class ToolTipBindingCollection
		{
			/// <summary>
			/// Initialised on construction and readonly, so Bindings is never null.
			/// </summary>
			public readonly List<ToolTipBinding> Bindings = new List<ToolTipBinding>();
		}
	}
}

namespace SchiesssportManagerW
{
    internal static class W5209ResponsiveLayout
	{
		/// <summary>
		/// Forms already wired by Attach, so their Resize and ControlAdded handlers are subscribed
		/// only once per form.
		/// </summary>
		private static readonly ConditionalWeakTable<Form, CacheMarker> AttachedForms = new ConditionalWeakTable<Form, CacheMarker>();
		/// <summary>
		/// Forms registered through SuppressOuterFormScroll; Attach reads this map to keep such a
		/// form's AutoScroll off.
		/// </summary>
		private static readonly ConditionalWeakTable<Form, CacheMarker> OuterFormScrollSuppressed = new ConditionalWeakTable<Form, CacheMarker>();
		/// <summary>
		/// Controls that CompactOnce has already shrunk; without this guard every Apply would
		/// shrink them by another 5%.
		/// </summary>
		private static readonly ConditionalWeakTable<Control, CacheMarker> Compacted = new ConditionalWeakTable<Control, CacheMarker>();
		/// <summary>
		/// Tables whose absolute row and column sizes have already been shrunk once.
		/// </summary>
		private static readonly ConditionalWeakTable<TableLayoutPanel, CacheMarker> CompactedTables = new ConditionalWeakTable<TableLayoutPanel, CacheMarker>();
		/// <summary>
		/// A flow panel's presence here also means its handlers are already subscribed.
		/// </summary>
		private static readonly ConditionalWeakTable<FlowLayoutPanel, WrappedFlowState> WrappedFlows = new ConditionalWeakTable<FlowLayoutPanel, WrappedFlowState>();
		private static readonly ConditionalWeakTable<Control, CacheMarker> ReadableLayouts = new ConditionalWeakTable<Control, CacheMarker>();
		/// <summary>
		/// Setting properties inside Apply can raise events that call Apply again; while this flag
		/// is set, those calls return at once.
		/// </summary>
		private static bool applying;

		private sealed class CacheMarker { }

		private sealed class WrappedFlowState
		{
			/// <summary>
			/// The largest minimum passed to any BindWrappedFlowHeight call for this panel.
			/// </summary>
			public int MinimumHeight;
			public int OriginalPanelHeight;
			/// <summary>
			/// The parent table and the flow's row in it, captured at first bind; RowIndex stays -1
			/// when the parent is not a table. Neither is updated if the flow is later reparented.
			/// </summary>
			public TableLayoutPanel Table;
			public int RowIndex = -1;
			public float OriginalRowHeight;
			/// <summary>
			/// Stops UpdateWrappedFlowHeight from re-entering when its own height changes raise
			/// SizeChanged or Layout.
			/// </summary>
			public bool Updating;
		}

		/// <summary>
		/// Ignores a null or disposed root, and a second registration of the same root does
		/// nothing.
		/// </summary>
		public static void PreserveReadableLayout(Control root)
		{
			CacheMarker marker;
			if (root == null || root.IsDisposed || ReadableLayouts.TryGetValue(root, out marker))
				return;
			ReadableLayouts.Add(root, new CacheMarker());
		}

		/// <summary>
		/// Checks the control itself and every ancestor, so anything under a preserved root is
		/// excluded from ConfigureTree.
		/// </summary>
		private static bool OwnsReadableLayout(Control control)
		{
			for (Control current = control; current != null; current = current.Parent)
			{
				CacheMarker marker;
				if (ReadableLayouts.TryGetValue(current, out marker))
					return true;
			}
			return false;
		}

		/// <summary>
		/// Expects fields to use row style 0 for labels and row style 1 for editors, form row
		/// formRow to hold fields, and row style 2 of root, if present, as extra height. Wires a
		/// shared measure routine to layout, size and text events, then runs it once.
		/// </summary>
		public static void BindReadableScoringFields(TableLayoutPanel fields, TableLayoutPanel form, int formRow, TableLayoutPanel root, GroupBox group)
		{
			PreserveReadableLayout(fields);
			// Shared by all handlers of this binding; measure sets row heights, which raise Layout
			// and would otherwise call measure recursively.
			bool updating = false;
			Action measure = () =>
			{
				// Returns without changes if any control is gone, the group is detached, or the
				// tables lack the expected rows.
				if (updating || fields.IsDisposed || form.IsDisposed || group.IsDisposed || group.Parent == null
					|| fields.ColumnCount < 1 || fields.RowStyles.Count < 2 || formRow >= form.RowStyles.Count)
					return;
				updating = true;
				try
				{
					// Below 240 logical pixels the last computed heights are kept; the return
					// still passes through finally, which resets updating.
					if (fields.ClientSize.Width < Scale(fields, 240))
						return;

					// For example, a client width of 600, horizontal padding of 12 and 2 columns
					// give 294 pixels per column.
					int columnWidth = Math.Max(1, (fields.ClientSize.Width - fields.Padding.Horizontal) / fields.ColumnCount);
					int labelRow = Scale(fields, 60);
					int fieldRow = Scale(fields, 30);
					foreach (Control child in fields.Controls)
					{
						int controlWidth = Math.Max(1, columnWidth - child.Margin.Horizontal - child.Padding.Horizontal);
						// Row 0 children are treated as captions and measured as word-wrapped text
						// within the column width.
						if (fields.GetRow(child) == 0)
						{
							using (Graphics graphics = child.CreateGraphics())
							{
								int measured = TextRenderer.MeasureText(graphics, child.Text ?? string.Empty, child.Font,
									new Size(controlWidth, int.MaxValue),
									TextFormatFlags.NoPrefix | TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak | TextFormatFlags.NoPadding).Height;
								// Adds 4 pixels scaled by the vertical DPI, for example ceil(4 ×
								// 144 / 96) = 6 at 144 DPI.
								labelRow = Math.Max(labelRow, measured + child.Padding.Vertical + child.Margin.Vertical + (int)Math.Ceiling(4 * graphics.DpiY / 96f));
							}
						}
						else
						{
							// Editor rows use the preferred height at the column width; for
							// up-down controls the larger of that and PreferredHeight wins.
							Size preferred = child.GetPreferredSize(new Size(controlWidth, 0));
							int preferredHeight = child is UpDownBase
								? Math.Max(preferred.Height, ((UpDownBase)child).PreferredHeight)
								: preferred.Height;
							fieldRow = Math.Max(fieldRow, preferredHeight + child.Margin.Vertical + 4);
						}
					}

					// The 0.5 tolerance skips assigning an unchanged height, which would trigger
					// another layout pass.
					if (Math.Abs(fields.RowStyles[0].Height - labelRow) > 0.5f)
						fields.RowStyles[0].Height = labelRow;
					if (Math.Abs(fields.RowStyles[1].Height - fieldRow) > 0.5f)
						fields.RowStyles[1].Height = fieldRow;

					int fieldsMeasured = labelRow + fieldRow + fields.Padding.Vertical + fields.Margin.Vertical;
					if (Math.Abs(form.RowStyles[formRow].Height - fieldsMeasured) > 0.5f)
						form.RowStyles[formRow].Height = fieldsMeasured;

					// Sums the Height of every form row, whatever its SizeType.
					float contentHeight = form.Padding.Vertical + form.Margin.Vertical;
					foreach (RowStyle formRow2 in form.RowStyles)
						contentHeight += formRow2.Height;
					// Row 2 of root is counted only when root has at least three row styles,
					// otherwise 0.
					float springHeight = root.RowStyles.Count > 2 ? root.RowStyles[2].Height : 0f;
					int captionAllowance;
					using (Graphics captionGraphics = group.CreateGraphics())
						captionAllowance = (int)Math.Ceiling(group.Font.GetHeight(captionGraphics)) + 8;
					int groupMinimum = (int)Math.Ceiling(contentHeight + springHeight) + root.Padding.Vertical + root.Margin.Vertical + group.Padding.Vertical + captionAllowance;
					if (group.MinimumSize.Height != groupMinimum)
						group.MinimumSize = new Size(group.MinimumSize.Width, groupMinimum);
					if (group.Parent is TableLayoutPanel groupParent)
					{
						int groupRow = groupParent.GetRow(group);
						// Only grows an absolute row in the group's parent table; it never shrinks
						// it.
						if (groupRow >= 0 && groupRow < groupParent.RowStyles.Count
							&& groupParent.RowStyles[groupRow].SizeType == SizeType.Absolute
							&& groupParent.RowStyles[groupRow].Height < groupMinimum + group.Margin.Vertical)
							groupParent.RowStyles[groupRow].Height = groupMinimum + group.Margin.Vertical;
						// For the parent named WMainWorkspaceGrid, its height becomes its padding
						// plus every row height rounded up, and a scrollable parent gets that
						// height as its scroll minimum, so it scrolls instead of clipping.
						if (string.Equals(groupParent.Name, "WMainWorkspaceGrid", StringComparison.Ordinal))
						{
							int rootMinimum = groupParent.Padding.Vertical;
							foreach (RowStyle rootRow in groupParent.RowStyles)
								rootMinimum += (int)Math.Ceiling(rootRow.Height);
							if (groupParent.Height != rootMinimum)
								groupParent.Height = rootMinimum;
							ScrollableControl outer = groupParent.Parent as ScrollableControl;
							if (outer != null)
								outer.AutoScrollMinSize = new Size(0, rootMinimum);
						}
					}
				}
				finally { updating = false; }
			};
			// The closures keep fields, form, root and group referenced, and the handlers are
			// never removed.
			fields.Layout += (s, e) => measure();
			form.Layout += (s, e) => measure();
			root.Layout += (s, e) => measure();
			group.SizeChanged += (s, e) => measure();
			group.ParentChanged += (s, e) => measure();
			// Only children present at bind time get Text and Font handlers.
			foreach (Control child in fields.Controls)
			{
				child.TextChanged += (s, e) => measure();
				child.FontChanged += (s, e) => measure();
			}
			measure();
		}

		/// <summary>
		/// A later Attach sees the marker and leaves AutoScroll off; AutoScroll is also turned off
		/// right away.
		/// </summary>
		public static void SuppressOuterFormScroll(Form form)
		{
			if (form == null || form.IsDisposed)
				return;
			if (!OuterFormScrollSuppressed.TryGetValue(form, out CacheMarker marker))
				OuterFormScrollSuppressed.Add(form, new CacheMarker());
			form.AutoScroll = false;
		}

		/// <summary>
		/// The first call captures the original height and parent table row and subscribes
		/// handlers. Later calls only raise the minimum; for example, 40 and then 20 keeps 40.
		/// </summary>
		public static void BindWrappedFlowHeight(FlowLayoutPanel flow, int minimumHeight)
		{
			if (flow == null || flow.IsDisposed)
				return;
			WrappedFlowState state;
			if (!WrappedFlows.TryGetValue(flow, out state))
			{
				state = new WrappedFlowState();
				// Stored as at least 1, so a panel that has not been laid out still has a positive
				// baseline.
				state.OriginalPanelHeight = Math.Max(1, flow.Height);
				state.Table = flow.Parent as TableLayoutPanel;
				if (state.Table != null)
				{
					state.RowIndex = state.Table.GetRow(flow);
					if (state.RowIndex >= 0 && state.RowIndex < state.Table.RowStyles.Count)
						state.OriginalRowHeight = state.Table.RowStyles[state.RowIndex].Height;
				}
				WrappedFlows.Add(flow, state);
				flow.SizeChanged += (s, e) => UpdateWrappedFlowHeight(flow, state);
				flow.ControlAdded += (s, e) => UpdateWrappedFlowHeight(flow, state);
				flow.Layout += (s, e) => UpdateWrappedFlowHeight(flow, state);
				// The parent's SizeChanged is subscribed only if a parent exists at the first
				// bind.
				if (flow.Parent != null)
					flow.Parent.SizeChanged += (s, e) => UpdateWrappedFlowHeight(flow, state);
			}
			state.MinimumHeight = Math.Max(state.MinimumHeight, Math.Max(1, minimumHeight));
			// The height calculation assumes wrapping, so wrapping is forced on.
			flow.WrapContents = true;
			UpdateWrappedFlowHeight(flow, state);
		}

		/// <summary>
		/// Simulates the flow's left-to-right wrapping to get a content height, then grows the
		/// absolute table row or the docked panel's height to fit.
		/// </summary>
		private static void UpdateWrappedFlowHeight(FlowLayoutPanel flow, WrappedFlowState state)
		{
			if (flow == null || flow.IsDisposed || state == null || state.Updating)
				return;
			state.Updating = true;
			try
			{
				int availableWidth = flow.ClientSize.Width - flow.Padding.Horizontal;
				// Before the flow has a real width, the parent's client width minus the flow's
				// margin and padding is used.
				if (availableWidth <= 1 && flow.Parent != null)
					availableWidth = flow.Parent.ClientSize.Width - flow.Margin.Horizontal - flow.Padding.Horizontal;
				availableWidth = Math.Max(1, availableWidth);
				int x = 0;
				int rowHeight = 0;
				int contentHeight = flow.Padding.Vertical;
				foreach (Control child in flow.Controls)
				{
					if (child == null || !child.Visible) continue;
					// AutoSize children count as the larger of their current and preferred size;
					// other children count as their current size.
					Size preferred = child.AutoSize ? child.GetPreferredSize(Size.Empty) : child.Size;
					int childWidth = child.AutoSize ? Math.Max(child.Width, preferred.Width) : child.Width;
					int childHeight = child.AutoSize ? Math.Max(child.Height, preferred.Height) : child.Height;
					int outerWidth = Math.Max(1, childWidth) + child.Margin.Horizontal;
					int outerHeight = Math.Max(1, childHeight) + child.Margin.Vertical;
					// Clamped to the available width, so an over-wide child fills one row by
					// itself.
					outerWidth = Math.Min(outerWidth, availableWidth);
					// Wraps when the child would overflow, except when it is the first in its row.
					// With 300 available and three 120-wide children, x goes 120, 240, then 360
					// would overflow, so the third child starts row 2.
					if (x > 0 && x + outerWidth > availableWidth)
					{
						contentHeight += rowHeight;
						x = 0;
						rowHeight = 0;
					}
					x += outerWidth;
					rowHeight = Math.Max(rowHeight, outerHeight);
					// A flow break ends the row after this child.
					if (flow.GetFlowBreak(child))
					{
						contentHeight += rowHeight;
						x = 0;
						rowHeight = 0;
					}
				}
				// Adds the last, still open row.
				contentHeight += rowHeight;
				if (state.Table != null && state.RowIndex >= 0 && state.RowIndex < state.Table.RowStyles.Count)
				{
					RowStyle row = state.Table.RowStyles[state.RowIndex];
					if (row.SizeType == SizeType.Absolute)
					{
						// The row never falls below the minimum, the height it had at first bind,
						// or the content plus the flow's vertical margin.
						float tableMinimum = Math.Max(state.MinimumHeight, Math.Max(state.OriginalRowHeight, contentHeight + flow.Margin.Vertical));
						if (Math.Abs(row.Height - tableMinimum) > 0.5f)
							row.Height = tableMinimum;
					}
				}
				else if (flow.Dock == DockStyle.Bottom || flow.Dock == DockStyle.Top)
				{
					int target = Math.Max(Math.Max(state.MinimumHeight, state.OriginalPanelHeight), contentHeight);
					if (flow.Height != target)
						flow.Height = target;
				}
			}
			catch { }
			finally { state.Updating = false; }
		}

		/// <summary>
		/// Wires each form only once, but applies the rules to root on every call.
		/// </summary>
		public static void Attach(Control root)
		{
			if (root == null || root.IsDisposed)
				return;
			Form form = root as Form ?? root.FindForm();
			if (form != null && !form.IsDisposed && !AttachedForms.TryGetValue(form, out CacheMarker formMarker))
			{
				AttachedForms.Add(form, new CacheMarker());
				// Forces DPI-based autoscaling.
				if (form.AutoScaleMode != AutoScaleMode.Dpi)
					form.AutoScaleMode = AutoScaleMode.Dpi;
				CacheMarker suppressMarker;
				// The form scrolls itself unless SuppressOuterFormScroll registered it or it has
				// no border.
				bool managedOverflow = !OuterFormScrollSuppressed.TryGetValue(form, out suppressMarker)
					&& form.FormBorderStyle != FormBorderStyle.None;
				if (form.AutoScroll != managedOverflow)
					form.AutoScroll = managedOverflow;
				// A resize reapplies the whole form, while an added control applies only its own
				// subtree.
				form.Resize += (s, e) => Apply(form);
				form.ControlAdded += (sender, e) => Apply(e.Control);
			}
			Apply(root);
		}

		/// <summary>
		/// Any exception is swallowed, which also abandons the rest of that traversal.
		/// </summary>
		public static void Apply(Control root)
		{
			if (applying || root == null || root.IsDisposed)
				return;
			applying = true;
			try { ConfigureTree(root); }
			catch { }
			finally { applying = false; }
		}

		/// <summary>
		/// Visits parent before children. Preserved subtrees are skipped entirely, compaction
		/// included; controls with W0350Series names are compacted and their children visited, but
		/// ConfigureControl is not applied to them.
		/// </summary>
		private static void ConfigureTree(Control control)
		{
			if (control == null || control.IsDisposed || OwnsReadableLayout(control))
				return;
			CompactOnce(control);
			if (!PreservesW0350SeriesGeometry(control))
				ConfigureControl(control);
			foreach (Control child in control.Controls)
				ConfigureTree(child);
		}

		private static bool PreservesW0350SeriesGeometry(Control control)
		{
			string name = control == null ? string.Empty : control.Name ?? string.Empty;
			return string.Equals(name, "W0350SeriesGrid", StringComparison.Ordinal)
				|| name.StartsWith("W0350SeriesItem", StringComparison.Ordinal)
				|| name.StartsWith("W0350SeriesInput", StringComparison.Ordinal);
		}
		/// <summary>
		/// Converts Tag to a string, splits it on ';', trims each token and compares ignoring case,
		/// so a Tag of "x; no_ellipsis" matches NO_ELLIPSIS.
		/// </summary>
		private static bool HasControlTag(Control control, string expected)
		{
			string value = control == null ? string.Empty : Convert.ToString(control.Tag);
			if (string.IsNullOrWhiteSpace(value) || string.IsNullOrWhiteSpace(expected)) return false;
			foreach (string token in value.Split(new[] { ';' }))
				if (string.Equals(token.Trim(), expected, StringComparison.OrdinalIgnoreCase)) return true;
			return false;
		}
		private static void CompactOnce(Control control)
		{
			CacheMarker marker;
			if (control == null || control.IsDisposed || Compacted.TryGetValue(control, out marker))
				return;
			// Marked before the changes, so a control that throws here is not retried.
			Compacted.Add(control, new CacheMarker());
			try
			{
				PropertyDescriptor fontDescriptor = TypeDescriptor.GetProperties(control)["Font"];
				// Shrinks only a font that ShouldSerializeValue reports as set on the control. The
				// floor is 7 points: 9 pt becomes 8.55 pt, and 7.2 pt becomes 7 pt.
				if (fontDescriptor != null && fontDescriptor.ShouldSerializeValue(control)
					&& control.Font != null && control.Font.SizeInPoints > 7f)
					control.Font = new Font(control.Font.FontFamily, Math.Max(7f, control.Font.SizeInPoints * .95f),
						control.Font.Style, GraphicsUnit.Point);
				// W2309FixedInsetPanel keeps its margin, padding and minimum size, and forms keep
				// their minimum size.
				if (!(control is W2309FixedInsetPanel))
				{
					control.Margin = CompactPadding(control.Margin);
					control.Padding = CompactPadding(control.Padding);
					if (!(control is Form) && control.MinimumSize != Size.Empty)
						control.MinimumSize = new Size((int)Math.Round(control.MinimumSize.Width * .95), (int)Math.Round(control.MinimumSize.Height * .95));
				}
			}
			catch { }
		}

		/// <summary>
		/// Scales each side by 0.95 and rounds, so small values often stay put: 20 becomes 19, but
		/// 3 (2.85) stays 3.
		/// </summary>
		private static Padding CompactPadding(Padding p)
		{
			return new Padding((int)Math.Round(p.Left * .95), (int)Math.Round(p.Top * .95), (int)Math.Round(p.Right * .95), (int)Math.Round(p.Bottom * .95));
		}

		/// <summary>
		/// Applies the rules for the first matching control type, then returns.
		/// </summary>
		private static void ConfigureControl(Control control)
		{
			Label label = control as Label;
			if (label != null)
			{
				// Labels whose text contains a line break never get an ellipsis.
				bool multiline = (label.Text ?? string.Empty).IndexOf(Environment.NewLine, StringComparison.Ordinal) >= 0;
				bool wantsEllipsis = !HasControlTag(label, "NO_ELLIPSIS") && !multiline;
				if (label.AutoEllipsis != wantsEllipsis) label.AutoEllipsis = wantsEllipsis;
				return;
			}
			Button button = control as Button;
			if (button != null)
			{
				bool wantsButtonEllipsis = !HasControlTag(button, "NO_ELLIPSIS");
				if (button.AutoEllipsis != wantsButtonEllipsis)
					button.AutoEllipsis = wantsButtonEllipsis;
				// Buttons named with the W03 prefix get a minimum height of exactly 24 logical
				// pixels, keeping their width. Other buttons that are not AutoSize have their
				// minimum height raised to 32 logical pixels.
				if (!string.IsNullOrWhiteSpace(button.Name) && button.Name.StartsWith("W03", StringComparison.Ordinal))
				{
					Size wanted = new Size(button.MinimumSize.Width, Scale(button, 24));
					if (button.MinimumSize != wanted)
						button.MinimumSize = wanted;
				}
				else if (!button.AutoSize && button.MinimumSize.Height < Scale(button, 32))
					button.MinimumSize = new Size(button.MinimumSize.Width, Scale(button, 32));
				return;
			}
			// Editors fill their table cell and get a fixed, unscaled margin that replaces the
			// compacted one.
			if (control is TextBoxBase || control is ComboBox || control is NumericUpDown || control is DateTimePicker)
			{
				if (control.Parent is TableLayoutPanel && control.Dock != DockStyle.Fill)
					control.Dock = DockStyle.Fill;
				Padding wanted = new Padding(3, 2, 3, 2);
				if (!control.Margin.Equals(wanted)) control.Margin = wanted;
				return;
			}
			FlowLayoutPanel flow = control as FlowLayoutPanel;
			if (flow != null)
			{
				WrappedFlowState state;
				// Action bars lose scrolling and are bound with a minimum of 1; any bound flow
				// panel is then recomputed.
				if (IsActionBar(flow))
				{
					flow.AutoScroll = false;
					if (!WrappedFlows.TryGetValue(flow, out state))
						BindWrappedFlowHeight(flow, 1);
				}
				if (WrappedFlows.TryGetValue(flow, out state))
					UpdateWrappedFlowHeight(flow, state);
				return;
			}
			DataGridView grid = control as DataGridView;
			if (grid != null)
			{
				// This opt-out must equal the whole Tag, ignoring case; unlike HasControlTag, it
				// is not split into tokens.
				if (!string.Equals(Convert.ToString(grid.Tag), "W5209-PreserveGridLayout", StringComparison.OrdinalIgnoreCase))
				{
					if (grid.AutoSizeColumnsMode != DataGridViewAutoSizeColumnsMode.Fill)
						grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
					if (grid.AutoSizeRowsMode != DataGridViewAutoSizeRowsMode.DisplayedCellsExceptHeaders)
						grid.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.DisplayedCellsExceptHeaders;
				}
				return;
			}
			TableLayoutPanel table = control as TableLayoutPanel;
			if (table != null)
				ConfigureTable(table);
		}

		/// <summary>
		/// Requires a horizontal, non-empty panel that holds only buttons and combo boxes, with at
		/// least one button.
		/// </summary>
		private static bool IsActionBar(FlowLayoutPanel flow)
		{
			if (flow.FlowDirection != FlowDirection.RightToLeft && flow.FlowDirection != FlowDirection.LeftToRight || flow.Controls.Count == 0)
				return false;
			bool hasButton = false;
			foreach (Control child in flow.Controls)
			{
				if (child is Button)
					hasButton = true;
				else if (!(child is ComboBox))
					return false;
			}
			return hasButton;
		}

		private static void ConfigureTable(TableLayoutPanel table)
		{
			CacheMarker tableMarker;
			if (!CompactedTables.TryGetValue(table, out tableMarker))
			{
				CompactedTables.Add(table, new CacheMarker());
				// Runs once per table: absolute rows shrink 5% but never below 24, so a 20-pixel
				// row grows to 24. Absolute columns with a positive width shrink 5% but never
				// below 60.
				foreach (RowStyle row in table.RowStyles)
					if (row.SizeType == SizeType.Absolute) row.Height = Math.Max(24f, row.Height * .95f);
				foreach (ColumnStyle col in table.ColumnStyles)
					if (col.SizeType == SizeType.Absolute && col.Width > 0) col.Width = Math.Max(60f, col.Width * .95f);
			}

			if (IsTwoColumnFieldTable(table))
			{
				int w = table.ClientSize.Width;
				if (w <= 0 && table.Parent != null) w = table.Parent.ClientSize.Width;
				// Label width is 31% of the usable width, kept between 150 and 285 logical pixels.
				// For example, 800 usable pixels at 96 DPI give 248.
				w = Math.Max(Scale(table, 420), w - SystemInformation.VerticalScrollBarWidth - Scale(table, 12));
				int min = Scale(table, 150);
				int max = Scale(table, 285);
				int labelWidth = Math.Max(min, Math.Min(max, (int)(w * .31)));
				EnsureColumnStyles(table, labelWidth);
				foreach (Control child in table.Controls)
				{
					TableLayoutPanelCellPosition pos = table.GetPositionFromControl(child);
					Label label = child as Label;
					if (label != null && pos.Column == 0)
					{
						if (label.TextAlign != ContentAlignment.MiddleLeft)
							label.TextAlign = ContentAlignment.MiddleLeft;
						Padding wanted = new Padding(Scale(label, 6), 0, Scale(label, 6), 0);
						if (!label.Padding.Equals(wanted)) label.Padding = wanted;
						bool multiline = (label.Text ?? string.Empty).IndexOf(Environment.NewLine, StringComparison.Ordinal) >= 0;
						bool wanted_ellipsis = !HasControlTag(label, "NO_ELLIPSIS") && !multiline;
						if (label.AutoEllipsis != wanted_ellipsis) label.AutoEllipsis = wanted_ellipsis;
					}
				}
			}
			// Adds the table's vertical padding to the absolute row heights, each rounded up.
			int height = table.Padding.Vertical;
			bool fixedRows = false;
			foreach (RowStyle row in table.RowStyles)
				if (row.SizeType == SizeType.Absolute)
				{
					fixedRows = true;
					height += (int)Math.Ceiling(row.Height);
				}
			bool fixedHeightFormWithOwnInput = string.Equals(table.Name, "W03EntryTable", StringComparison.Ordinal);
			bool ownDialogScroll = string.Equals(Convert.ToString(table.Tag), "W5209-NoAutoScroll", StringComparison.OrdinalIgnoreCase);
			// The tables named W03EntryTable, or with the W5209-NoAutoScroll Tag, never scroll
			// themselves.
			if (fixedHeightFormWithOwnInput || ownDialogScroll)
			{
				if (table.AutoScroll) table.AutoScroll = false;
				if (table.AutoScrollMinSize != Size.Empty)
					table.AutoScrollMinSize = Size.Empty;
				return;
			}
			// Scrolling is only turned on, never off, and only for tables with at least 6 rows and
			// one absolute row. The scroll minimum has width 0 and a height of the summed height
			// plus 8 logical pixels.
			if (!fixedRows || table.RowCount < 6) return;
			if (!table.AutoScroll) table.AutoScroll = true;
			if (height > 0)
			{
				Size wanted = new Size(0, height + Scale(table, 8));
				if (table.AutoScrollMinSize != wanted) table.AutoScrollMinSize = wanted;
			}
		}

		/// <summary>
		/// Needs exactly 2 columns, at least 2 rows, at least 2 labels in column 0 and at least 2
		/// non-label controls in column 1.
		/// </summary>
		private static bool IsTwoColumnFieldTable(TableLayoutPanel table)
		{
			if (table.ColumnCount != 2 || table.RowCount < 2) return false;
			int labels = 0, editors = 0;
			foreach (Control child in table.Controls)
			{
				TableLayoutPanelCellPosition p = table.GetPositionFromControl(child);
				if (p.Column == 0 && child is Label) labels++;
				if (p.Column == 1 && !(child is Label)) editors++;
			}
			return labels >= 2 && editors >= 2;
		}

		/// <summary>
		/// Adds missing column styles, then makes column 0 absolute at labelWidth and column 1 fill
		/// the rest at 100 percent.
		/// </summary>
		private static void EnsureColumnStyles(TableLayoutPanel table, int labelWidth)
		{
			while (table.ColumnStyles.Count < 2) table.ColumnStyles.Add(new ColumnStyle());
			if (table.ColumnStyles[0].SizeType != SizeType.Absolute)
				table.ColumnStyles[0].SizeType = SizeType.Absolute;
			if (Math.Abs(table.ColumnStyles[0].Width - labelWidth) > .01f)
				table.ColumnStyles[0].Width = labelWidth;
			if (table.ColumnStyles[1].SizeType != SizeType.Percent)
				table.ColumnStyles[1].SizeType = SizeType.Percent;
			if (Math.Abs(table.ColumnStyles[1].Width - 100f) > .01f)
				table.ColumnStyles[1].Width = 100f;
		}

		/// <summary>
		/// Converts 96-DPI logical pixels to the form's DPI, for example 24 becomes 36 at 144 DPI.
		/// Uses 96 when no form is found, and never returns less than 1.
		/// </summary>
		private static int Scale(Control control, int logical)
		{
			Form f = control as Form ?? control.FindForm();
			int deviceDpi;
			if ((f != null)) deviceDpi = W2309Dpi.Of(f); else deviceDpi = 96;
			return Math.Max(1, (int)Math.Round(logical * deviceDpi / 96.0));
		}
	}
}
