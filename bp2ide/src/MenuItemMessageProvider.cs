/*
 * Shows a message for each menu item in a destination control while that item is selected. AddItem
 * stores the item's message id and hooks its Select event. OnItemSelect then writes that id into
 * Destination's Text, passing it through MsgFormatter first when one is set.
 */
using System;
using System.Collections;
using System.Windows.Forms;

namespace bp2ide
{
	public class MenuItemMessageProvider
	{
		private Control _destination;
		private IMsgFormatter _msgFormatter;
		private Hashtable _itemMap;

		public MenuItemMessageProvider()
		{
			_itemMap = new Hashtable();
		}

		/// <summary>
		/// Null items and items already registered are rejected, so each item's handler is attached
		/// at most once. A null id is stored as an empty string.
		/// </summary>
		public bool AddItem(MenuItem item, string msgId)
		{
			if (item == null)
				return false;
			if (msgId == null)
				msgId = "";
			if (_itemMap.Contains(item))
				return false;
			_itemMap.Add(item, msgId);
			item.Select += OnItemSelect;
			return true;
		}

		public Control Destination
		{
			get
			{
				return _destination;
			}

			set
			{
				_destination = value;
			}
		}

		public IMsgFormatter MsgFormatter {
			get
			{
				return _msgFormatter;
			}
			set
			{
				_msgFormatter = value;
			}
		}

		private void OnItemSelect(object sender, EventArgs e)
		{
			if (_destination == null || _destination.IsDisposed)
				return;
			// Senders that were never registered give null from the map, so the text stays
			// unchanged.
			if (_itemMap[sender] is string msgId)
			{
				if (_msgFormatter != null)
				{
					_destination.Text = _msgFormatter.MsgFormat(msgId);
				}
				else
				{
					_destination.Text = msgId;
				}
			}
		}
	}
}
