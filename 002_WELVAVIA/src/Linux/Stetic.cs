using System;

// The support code that the GTK designer normally generates into gtk-gui/generated.cs, used by
// the Build methods of the widgets and dialogs.
namespace Stetic
{
	internal static class Gui
	{
		private static bool initialized;

		/// <summary>
		/// Checks once that GTK is initialised before the first widget is built.
		/// </summary>
		internal static void Initialize(Gtk.Widget iconRenderer)
		{
			if (initialized)
			{
				return;
			}
			string[] args = new string[0];
			if (!Gtk.Application.InitCheck("WELVAVIA", ref args))
			{
				throw new InvalidOperationException("GTK could not be initialised (no display?)");
			}
			initialized = true;
		}
	}

	/// <summary>
	/// Gives a Gtk.Bin subclass the size handling of a container with one child: the bin asks
	/// for the size of its child and hands its whole allocation on to it.
	/// </summary>
	internal class BinContainer
	{
		private Gtk.Widget child;

		internal static BinContainer Attach(Gtk.Bin bin)
		{
			BinContainer container = new BinContainer();
			bin.SizeRequested += container.OnSizeRequested;
			bin.SizeAllocated += container.OnSizeAllocated;
			bin.Added += container.OnAdded;
			bin.Removed += container.OnRemoved;
			return container;
		}

		private void OnSizeRequested(object sender, Gtk.SizeRequestedArgs args)
		{
			if (child != null)
			{
				args.Requisition = child.SizeRequest();
			}
		}

		private void OnSizeAllocated(object sender, Gtk.SizeAllocatedArgs args)
		{
			if (child != null)
			{
				child.SizeAllocate(args.Allocation);
			}
		}

		private void OnAdded(object sender, Gtk.AddedArgs args)
		{
			child = args.Widget;
		}

		private void OnRemoved(object sender, Gtk.RemovedArgs args)
		{
			if (child == args.Widget)
			{
				child = null;
			}
		}
	}

	internal static class IconLoader
	{
		/// <summary>
		/// A stock icon, else the icon of that name from the icon theme, else the stock
		/// "missing image" icon, at the pixel size of size.
		/// </summary>
		internal static Gdk.Pixbuf LoadIcon(Gtk.Widget widget, string name, Gtk.IconSize size)
		{
			Gdk.Pixbuf icon = widget.RenderIcon(name, size, null);
			if (icon != null)
			{
				return icon;
			}

			int width, height;
			Gtk.Icon.SizeLookup(size, out width, out height);
			try
			{
				return Gtk.IconTheme.Default.LoadIcon(name, width, 0);
			}
			catch (GLib.GException)
			{
				return widget.RenderIcon(Gtk.Stock.MissingImage, size, null);
			}
		}
	}
}
