using System;
using System.Collections.Generic;
using AppKit;
using CoreGraphics;
using Foundation;

namespace WELVAVIA.Mac
{
	/// <summary>
	/// Items is rebuilt by the view controller every second; row indexes map directly to it.
	/// </summary>
	public class TransferStatusDataSource : NSTableViewDataSource
	{
		public List<TransferStatusItem> Items = new List<TransferStatusItem>();

		public TransferStatusDataSource()
		{
		}

		public override nint GetRowCount(NSTableView tableView)
		{
			return Items.Count;
		}
	}

	public class TransferStatusDelegate : NSTableViewDelegate
	{
		private TransferStatusDataSource _dataSource;

		public TransferStatusDelegate(TransferStatusDataSource dataSource)
		{
			_dataSource = dataSource;
		}

		/// <summary>
		/// Columns are found by their localized titles in English, German, Spanish, Portuguese and
		/// French. A new language or a renamed header needs a case here, or the column stays blank.
		/// </summary>
		public override NSView GetViewForItem(NSTableView tableView, NSTableColumn tableColumn, nint row)
		{
			NSView cellView = null;
			switch (tableColumn.Title)
			{
				case "Filename":
				case "Dateiname":
				case "Nombre de archivo":
				case "Nome do Ficheiro":
				case "Nom du fichier":
					cellView = MakeFileColumnView(tableView, tableColumn, row);
					break;
				case "Network":
				case "Netzwerk":
				case "Red":
				case "Rede":
				case "Réseau":
					cellView = MakeTextColumnView(tableView, tableColumn, row, _dataSource.Items[(int)row].TeamName);
					break;
				case "Progress":
				case "Fortschritt":
				case "Progreso":
				case "Progresso":
				case "Progrès":
					cellView = MakeTextColumnView(tableView, tableColumn, row, _dataSource.Items[(int)row].Progress);
					break;
				case "Speed":
				case "Geschwindigkeit":
				case "Velocidad":
				case "Velocidade":
				case "Vitesse":
					cellView = MakeTextColumnView(tableView, tableColumn, row, _dataSource.Items[(int)row].Speed);
					break;
				case "Sender":
				case "Absender":
				case "Origen":
				case "Enviado por":
				case "Expéditeur":
					cellView = MakeTextColumnView(tableView, tableColumn, row, _dataSource.Items[(int)row].Sender);
					break;
				case "Recipient":
				case "Empfänger":
				case "Destino":
				case "Recebido por":
				case "Destinataire":
					cellView = MakeTextColumnView(tableView, tableColumn, row, _dataSource.Items[(int)row].Recipient);
					break;
				case "Connection Type":
				case "Verbindungstyp":
				case "Tipo de conexión":
				case "Tipo de conexão":
				case "Type de connexion":
					cellView = MakeTextColumnView(tableView, tableColumn, row, _dataSource.Items[(int)row].ConnectionType);
					break;
			}
			return cellView;
		}

		private NSView MakeFileColumnView(NSTableView tableView, NSTableColumn tableColumn, nint row)
		{
			//
			// This pattern allows you reuse existing views when they are no-longer in use.
			// If the returned view is null, you instance up a new view
			// If a non-null view is returned, you modify it enough to reflect the new data
			//
			var view = (NSTableCellView)tableView.MakeView(tableColumn.Title, this);
			if (view == null)
			{
				view = new NSTableCellView();
				// The icon sits at x 0 with width 16; the text starts at x 20 to leave a gap.
				view.ImageView = new NSImageView(new CGRect(0, 0, 16, 16));
				view.AddSubview(view.ImageView);
				view.TextField = new NSTextField(new CGRect(20, 0, 400, 16));

			}

			// Because this is a cell view, we set the .TextField property because some features of NSTableView
			// like cell-based editing direclty manipulate the TextField.  If you fail to set the TextField, you will not be able to edit the cell, among other missing functionality.
			view.TextField.StringValue = _dataSource.Items[(int)row].Filename;
			view.TextField.AutoresizingMask = NSViewResizingMask.WidthSizable;
			view.AddSubview(view.TextField);
			view.Identifier = tableColumn.Title;
			view.TextField.BackgroundColor = NSColor.Clear;
			view.TextField.Bordered = false;
			view.TextField.Selectable = false;
			view.TextField.Editable = false;
			// Every direction other than upload, including any future one, shows the incoming
			// arrow.
			if (_dataSource.Items[(int)row].Direction == WELVAVIA.X.TransferDirection.UploadTransfer)
			{
				view.ImageView.Image = NSImage.ImageNamed("OutgoingArrow.png");
			}
			else
			{
				view.ImageView.Image = NSImage.ImageNamed("IncomingArrow.png");
			}
			view.TextField.Tag = row;
			return view;
		}

		private NSView MakeTextColumnView(NSTableView tableView, NSTableColumn tableColumn, nint row, string text)
		{
			//
			// This pattern allows you reuse existing views when they are no-longer in use.
			// If the returned view is null, you instance up a new view
			// If a non-null view is returned, you modify it enough to reflect the new data
			//
			var view = (NSTableCellView)tableView.MakeView(tableColumn.Title, this);
			if (view == null)
			{
				view = new NSTableCellView();
				view.TextField = new NSTextField(new CGRect(0, 0, 90, 16));

			}

			// Because this is a cell view, we set the .TextField property because some features of NSTableView
			// like cell-based editing direclty manipulate the TextField.  If you fail to set the TextField, you will not be able to edit the cell, among other missing functionality.
			view.TextField.StringValue = text;
			view.TextField.AutoresizingMask = NSViewResizingMask.WidthSizable;
			view.AddSubview(view.TextField);
			view.Identifier = tableColumn.Title;
			view.TextField.BackgroundColor = NSColor.Clear;
			view.TextField.Bordered = false;
			view.TextField.Selectable = false;
			view.TextField.Editable = false;
			view.TextField.Tag = row;
			return view;
		}
	}

	/// <summary>
	/// A preformatted row; every field except Direction is already display text.
	/// </summary>
	public class TransferStatusItem
	{
		public WELVAVIA.X.TransferDirection Direction;
		public string Filename;
		public string TeamName;
		public string Progress;
		public string Speed;
		public string Recipient;
		public string Sender;
		public string ConnectionType;
		public TransferStatusItem(WELVAVIA.X.TransferDirection direction, string filename, string teamName, string progress, string speed, string sender, string recipient, string connectionType)
		{
			Direction = direction;
			Filename = filename;
			TeamName = teamName;
			Progress = progress;
			Speed = speed;
			Sender = sender;
			Recipient = recipient;
			ConnectionType = connectionType;
		}
	}
}
