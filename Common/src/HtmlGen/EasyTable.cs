/*
 * Renders a sequence of objects as a bordered HTML table. Each public property of T, read by
 * reflection, becomes one column and each item becomes one row, with an optional header row of
 * property names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Aramid.Html;

namespace Common.HtmlGen
{
	public class EasyTable<T> : HtmlComponent
	{
		private IEnumerable<T> _Items;
		private bool _WithHeaders;

		public EasyTable( IEnumerable<T> items, bool withHeaders = true )
		{
			_Items = items;
			_WithHeaders = withHeaders;
		}

		public override IHtmlNode Render()
		{
			Type type = typeof( T );

			// One property array drives both the header cells and the data cells, so every row's
			// cells stay in the same order as the header.
			var properties = type.GetProperties();
			var table = new Table( new { border = 1 } );

			if ( _WithHeaders )
			{
				var thead = new Thead();
				var headerRow = new Tr();
				headerRow.Add( properties.Select( p =>
				{
					var th = new Th();
					th.Add( p.Name );
					return th;
				} ) );
				thead.Add( headerRow );
				table.Add( thead );
			}

			var tbody = new Tbody();
			tbody.Add( _Items.Select( i =>
			{
				var tr = new Tr();
				tr.Add( properties.Select( p =>
				{
					var val = p.GetValue( i );
					// A value that is itself an HtmlComponent is nested as markup inside the cell.
					// Any other value becomes its ToString text, and a null value gives a null
					// string.
					var component = val as HtmlComponent;
					if ( component != null )
					{
						var td = new Td();
						td.Add( component );
						return td;
					}

					string str = val?.ToString();
					var tdStr = new Td();
					tdStr.Add( str );
					return tdStr;
				} ) );
				return tr;
			} ) );
			table.Add( tbody );
			return table;
		}
	}
}
