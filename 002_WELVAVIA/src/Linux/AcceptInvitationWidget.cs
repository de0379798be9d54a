/*
 * Builds a GTK panel that shows the details of an invitation to join a sync folder: a header line
 * above a two-column table of bold captions and their values. The constructor runs Build to create
 * the widget tree and then Translate to replace the caption texts with strings from
 * L8n.LocalizedString. Translate must come second because it writes to labels that only Build
 * creates. Callers fill the value column through write-only string properties, and
 * HideQuotaControls can hide the three quota rows. Build ends by hiding the panel itself, so the
 * caller has to show it.
 */
using Gtk;

namespace WELVAVIA.Linux
{
	[System.ComponentModel.ToolboxItem(true)]
	public class AcceptInvitationWidget : Gtk.Bin
	{
		/// <summary>
		/// Every field is assigned only in Build. Each caption label shares a table row with the
		/// matching ...Value label: Name is row 0, InvitedFrom row 1, FolderSize row 2, FolderLimit
		/// row 3 and SizeWarning row 4.
		/// </summary>
		private Gtk.VBox vbox2;
		private Gtk.Label labelPageHeader;
		private Gtk.Table table2;
		private Gtk.Label labelFolderLimit;
		private Gtk.Label labelFolderLimitValue;
		private Gtk.Label labelFolderSize;
		private Gtk.Label labelFolderSizeValue;
		private Gtk.Label labelInvitedFrom;
		private Gtk.Label labelInvitedFromValue;
		private Gtk.Label labelName;
		private Gtk.Label labelNameValue;
		private Gtk.Label labelSizeWarning;
		private Gtk.Label labelSizeWarningValue;

		/// <summary>
		/// Swapping these two calls would make Translate dereference labels that are still null.
		/// </summary>
		public AcceptInvitationWidget()
		{
			this.Build();
			this.Translate();
		}
		
		/// <summary>
		/// These setters have no getters, so the shown text cannot be read back through this class.
		/// Until a setter is called, a value label keeps the text that Build gave it.
		/// </summary>
		public string SyncFolderName
		{
			// UseMarkup is never set on the value labels, so the string is shown as given and is
			// not parsed as markup.
			set { this.labelNameValue.Text = value; }
		}

		public string InvitedFrom
		{
			set { this.labelInvitedFromValue.Text = value; }
		}

		public string FolderSize
		{
			set { this.labelFolderSizeValue.Text = value; }
		}

		public string FolderLimit
		{
			set { this.labelFolderLimitValue.Text = value; }
		}

		/// <summary>
		/// The text is displayed verbatim, so the caller must include any unit, such as a percent
		/// sign, in the string.
		/// </summary>
		public string SizeWarning
		{
			set { this.labelSizeWarningValue.Text = value; }
		}

		/// <summary>
		/// Replaces the English captions written by Build with localized ones. The page header
		/// stays plain text, while each caption is wrapped in &lt;b&gt; so that it keeps the bold
		/// look from Build.
		/// </summary>
		private void Translate()
        {
			this.labelPageHeader.Text = L8n.LocalizedString("Key_JoinSyncFolder");
            this.labelName.UseMarkup = true;
            this.labelName.Markup = "<b>" + L8n.LocalizedString("Key_Name") + "</b>";
            this.labelInvitedFrom.UseMarkup = true;
            this.labelInvitedFrom.Markup = "<b>" + L8n.LocalizedString("Key_InvitedFrom") + "</b>";
            this.labelFolderSize.UseMarkup = true;
            this.labelFolderSize.Markup = "<b>" + L8n.LocalizedString("Key_QuotaFolderCurrentSize") + "</b>";
            this.labelFolderLimit.UseMarkup = true;
            this.labelFolderLimit.Markup = "<b>" + L8n.LocalizedString("Key_QuotaSizeLimit") + "</b>";
            this.labelSizeWarning.UseMarkup = true;
            this.labelSizeWarning.Markup = "<b>" + L8n.LocalizedString("Key_QuotaSizeWarning") + "</b>";
        }

		/// <summary>
		/// Hides both the caption and the value in rows 2 to 4, which leaves only the name and
		/// sender rows. Nothing in this class shows them again. A later ShowAll on this widget or
		/// on an ancestor would make them visible again.
		/// </summary>
		public void HideQuotaControls()
		{
			this.labelFolderSize.Visible = false;
			this.labelFolderSizeValue.Visible = false;
			this.labelFolderLimit.Visible = false;
			this.labelFolderLimitValue.Visible = false;
			this.labelSizeWarning.Visible = false;
			this.labelSizeWarningValue.Visible = false;
		}

		/// <summary>
		/// Lays out a VBox that holds the header at position 0 and the table at position 1. The
		/// table has 5 rows and 2 columns, with captions in column 0 and values in column 1. Each
		/// child's cell is set through its TableChild attach properties.
		/// </summary>
		protected virtual void Build ()
		{
			Stetic.Gui.Initialize (this);
			Stetic.BinContainer attached = Stetic.BinContainer.Attach (this);
			// Widget WELVAVIA.Linux.AcceptInvitationWidget
			this.Name = "WELVAVIA.Linux.AcceptInvitationWidget";
			// Container child WELVAVIA.Linux.AcceptInvitationWidget.Gtk.Container+ContainerChild
			this.vbox2 = new Gtk.VBox ();
			this.vbox2.Name = "vbox2";
			this.vbox2.Spacing = 6;
			this.vbox2.BorderWidth = ((uint)(6));
			// Container child vbox2.Gtk.Box+BoxChild
			this.labelPageHeader = new Gtk.Label ();
			// Gives the header a minimum height of 50 pixels, which separates it from the table
			// below.
			this.labelPageHeader.HeightRequest = 50;
			this.labelPageHeader.Name = "labelPageHeader";
			this.labelPageHeader.Xalign = 0F;
			this.labelPageHeader.LabelProp = Mono.Unix.Catalog.GetString ("You are invited to join a Sync Folder");
			this.vbox2.Add (this.labelPageHeader);
			// Expand and Fill set to false keep the header at its requested size instead of
			// sharing any extra vertical space.
			Gtk.Box.BoxChild w1 = ((Gtk.Box.BoxChild)(this.vbox2 [this.labelPageHeader]));
			w1.Position = 0;
			w1.Expand = false;
			w1.Fill = false;
			// Container child vbox2.Gtk.Box+BoxChild
			this.table2 = new Gtk.Table (((uint)(5)), ((uint)(2)), false);
			this.table2.Name = "table2";
			this.table2.RowSpacing = ((uint)(6));
			this.table2.ColumnSpacing = ((uint)(6));
			// Container child table2.Gtk.Table+TableChild
			this.labelFolderLimit = new Gtk.Label ();
			this.labelFolderLimit.Name = "labelFolderLimit";
			this.labelFolderLimit.Xalign = 0F;
			this.labelFolderLimit.LabelProp = Mono.Unix.Catalog.GetString ("<b>Folder size limit:</b>");
			this.labelFolderLimit.UseMarkup = true;
			this.table2.Add (this.labelFolderLimit);
			// A TopAttach of 3 and a BottomAttach of 4 place this label in row 3 only. LeftAttach
			// is left at its default of 0, which puts it in the caption column.
			Gtk.Table.TableChild w2 = ((Gtk.Table.TableChild)(this.table2 [this.labelFolderLimit]));
			w2.TopAttach = ((uint)(3));
			w2.BottomAttach = ((uint)(4));
			// Fill without Expand lets the label fill its cell, but its column does not take extra
			// width when the panel grows.
			w2.XOptions = Gtk.AttachOptions.Fill;
			w2.YOptions = Gtk.AttachOptions.Fill;
			// Container child table2.Gtk.Table+TableChild
			this.labelFolderLimitValue = new Gtk.Label ();
			this.labelFolderLimitValue.Name = "labelFolderLimitValue";
			this.labelFolderLimitValue.Xalign = 0F;
			this.labelFolderLimitValue.LabelProp = Mono.Unix.Catalog.GetString ("2 GB");
			this.table2.Add (this.labelFolderLimitValue);
			Gtk.Table.TableChild w3 = ((Gtk.Table.TableChild)(this.table2 [this.labelFolderLimitValue]));
			w3.TopAttach = ((uint)(3));
			w3.BottomAttach = ((uint)(4));
			// A LeftAttach of 1 and a RightAttach of 2 put this value in column 1, beside its
			// caption in row 3.
			w3.LeftAttach = ((uint)(1));
			w3.RightAttach = ((uint)(2));
			w3.XOptions = Gtk.AttachOptions.Fill;
			w3.YOptions = Gtk.AttachOptions.Fill;
			// Container child table2.Gtk.Table+TableChild
			this.labelFolderSize = new Gtk.Label ();
			this.labelFolderSize.Name = "labelFolderSize";
			this.labelFolderSize.Xalign = 0F;
			this.labelFolderSize.LabelProp = Mono.Unix.Catalog.GetString ("<b>Current folder size:</b>");
			this.labelFolderSize.UseMarkup = true;
			this.table2.Add (this.labelFolderSize);
			Gtk.Table.TableChild w4 = ((Gtk.Table.TableChild)(this.table2 [this.labelFolderSize]));
			w4.TopAttach = ((uint)(2));
			w4.BottomAttach = ((uint)(3));
			w4.XOptions = Gtk.AttachOptions.Fill;
			w4.YOptions = Gtk.AttachOptions.Fill;
			// Container child table2.Gtk.Table+TableChild
			this.labelFolderSizeValue = new Gtk.Label ();
			this.labelFolderSizeValue.Name = "labelFolderSizeValue";
			this.labelFolderSizeValue.Xalign = 0F;
			this.labelFolderSizeValue.LabelProp = Mono.Unix.Catalog.GetString ("0 Bytes");
			this.table2.Add (this.labelFolderSizeValue);
			Gtk.Table.TableChild w5 = ((Gtk.Table.TableChild)(this.table2 [this.labelFolderSizeValue]));
			w5.TopAttach = ((uint)(2));
			w5.BottomAttach = ((uint)(3));
			w5.LeftAttach = ((uint)(1));
			w5.RightAttach = ((uint)(2));
			w5.XOptions = Gtk.AttachOptions.Fill;
			w5.YOptions = Gtk.AttachOptions.Fill;
			// Container child table2.Gtk.Table+TableChild
			this.labelInvitedFrom = new Gtk.Label ();
			this.labelInvitedFrom.Name = "labelInvitedFrom";
			this.labelInvitedFrom.Xalign = 0F;
			this.labelInvitedFrom.LabelProp = Mono.Unix.Catalog.GetString ("<b>Invited from:</b>");
			this.labelInvitedFrom.UseMarkup = true;
			this.table2.Add (this.labelInvitedFrom);
			Gtk.Table.TableChild w6 = ((Gtk.Table.TableChild)(this.table2 [this.labelInvitedFrom]));
			w6.TopAttach = ((uint)(1));
			w6.BottomAttach = ((uint)(2));
			w6.XOptions = Gtk.AttachOptions.Fill;
			w6.YOptions = Gtk.AttachOptions.Fill;
			// Container child table2.Gtk.Table+TableChild
			this.labelInvitedFromValue = new Gtk.Label ();
			this.labelInvitedFromValue.Name = "labelInvitedFromValue";
			this.labelInvitedFromValue.Xalign = 0F;
			this.labelInvitedFromValue.LabelProp = Mono.Unix.Catalog.GetString ("Max Mustermann");
			this.table2.Add (this.labelInvitedFromValue);
			Gtk.Table.TableChild w7 = ((Gtk.Table.TableChild)(this.table2 [this.labelInvitedFromValue]));
			w7.TopAttach = ((uint)(1));
			w7.BottomAttach = ((uint)(2));
			w7.LeftAttach = ((uint)(1));
			w7.RightAttach = ((uint)(2));
			w7.XOptions = Gtk.AttachOptions.Fill;
			w7.YOptions = Gtk.AttachOptions.Fill;
			// Container child table2.Gtk.Table+TableChild
			this.labelName = new Gtk.Label ();
			this.labelName.Name = "labelName";
			this.labelName.Xalign = 0F;
			this.labelName.LabelProp = Mono.Unix.Catalog.GetString ("<b>Name:</b>");
			this.labelName.UseMarkup = true;
			this.table2.Add (this.labelName);
			Gtk.Table.TableChild w8 = ((Gtk.Table.TableChild)(this.table2 [this.labelName]));
			// No attach values are set here, so the defaults put this label at row 0, column 0,
			// the top-left cell.
			w8.XOptions = Gtk.AttachOptions.Fill;
			w8.YOptions = Gtk.AttachOptions.Fill;
			// Container child table2.Gtk.Table+TableChild
			this.labelNameValue = new Gtk.Label ();
			this.labelNameValue.Name = "labelNameValue";
			this.labelNameValue.Xalign = 0F;
			this.labelNameValue.LabelProp = Mono.Unix.Catalog.GetString ("MySyncFolder");
			this.table2.Add (this.labelNameValue);
			Gtk.Table.TableChild w9 = ((Gtk.Table.TableChild)(this.table2 [this.labelNameValue]));
			// Only the column is set, so the top and bottom attach stay at their defaults and the
			// label sits in row 0 beside labelName.
			w9.LeftAttach = ((uint)(1));
			w9.RightAttach = ((uint)(2));
			w9.XOptions = Gtk.AttachOptions.Fill;
			w9.YOptions = Gtk.AttachOptions.Fill;
			// Container child table2.Gtk.Table+TableChild
			this.labelSizeWarning = new Gtk.Label ();
			this.labelSizeWarning.Name = "labelSizeWarning";
			this.labelSizeWarning.Xalign = 0F;
			this.labelSizeWarning.LabelProp = Mono.Unix.Catalog.GetString ("<b>Remaining size warning:</b>");
			this.labelSizeWarning.UseMarkup = true;
			this.table2.Add (this.labelSizeWarning);
			Gtk.Table.TableChild w10 = ((Gtk.Table.TableChild)(this.table2 [this.labelSizeWarning]));
			w10.TopAttach = ((uint)(4));
			w10.BottomAttach = ((uint)(5));
			w10.XOptions = Gtk.AttachOptions.Fill;
			w10.YOptions = Gtk.AttachOptions.Fill;
			// Container child table2.Gtk.Table+TableChild
			this.labelSizeWarningValue = new Gtk.Label ();
			this.labelSizeWarningValue.Name = "labelSizeWarningValue";
			this.labelSizeWarningValue.Xalign = 0F;
			this.labelSizeWarningValue.LabelProp = Mono.Unix.Catalog.GetString ("10 %");
			this.table2.Add (this.labelSizeWarningValue);
			Gtk.Table.TableChild w11 = ((Gtk.Table.TableChild)(this.table2 [this.labelSizeWarningValue]));
			w11.TopAttach = ((uint)(4));
			w11.BottomAttach = ((uint)(5));
			w11.LeftAttach = ((uint)(1));
			w11.RightAttach = ((uint)(2));
			w11.XOptions = Gtk.AttachOptions.Fill;
			w11.YOptions = Gtk.AttachOptions.Fill;
			this.vbox2.Add (this.table2);
			// Position 1 places the table under the header. With Expand false, any extra height
			// stays empty below the table.
			Gtk.Box.BoxChild w12 = ((Gtk.Box.BoxChild)(this.vbox2 [this.table2]));
			w12.Position = 1;
			w12.Expand = false;
			w12.Fill = false;
			this.Add (this.vbox2);
			// ShowAll marks every inner widget as visible. The next line then hides only this
			// panel, so one Show call on the panel later displays the whole tree.
			if ((this.Child != null)) {
				this.Child.ShowAll ();
			}
			this.Hide ();
		}
	}
}
