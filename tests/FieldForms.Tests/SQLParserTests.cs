using System;
using System.Data;
using System.IO;
using Renvaren.FieldForms;
using Xunit;

namespace FieldForms.Tests
{
	public class SQLParserTests
	{
		[Fact]
		public void ExecuteDataSource_RunsStoredQueryWhenDataFilesAreMissing()
		{
			string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()) + Path.DirectorySeparatorChar;
			Directory.CreateDirectory(folder);
			try
			{
				DataSet data = new DataSet("OrdersData");
				DataTable orders = data.Tables.Add("Orders");
				orders.Columns.Add("Id", typeof(int));
				orders.Columns.Add("Status", typeof(string));
				orders.Columns.Add("Qty", typeof(int));
				orders.PrimaryKey = new DataColumn[] { orders.Columns["Id"] };
				orders.Rows.Add(1, "Open", 2);
				orders.Rows.Add(2, "Closed", 9);
				orders.Rows.Add(3, "Open", 7);
				orders.Rows.Add(4, "Open", 4);
				data.WriteXmlSchema(folder + "Orders.xsd");
				data.WriteXml(folder + "Orders.xml");

				DataSet queries = new DataSet();
				DataTable table = queries.Tables.Add("Queries");
				table.Columns.Add("Name", typeof(string));
				table.Columns.Add("Content", typeof(string));
				table.Rows.Add("Open", "select * from Orders where Status = 'Open' order by Qty desc");

				bool isQuery = false;
				DataView view = new SQLParser(folder).ExecuteDataSource(ref queries, folder + "Open.xml", folder + "Open.xsd", ref isQuery);

				Assert.True(isQuery);
				Assert.Equal(3, view.Count);
				int[] ids = new int[view.Count];
				for(int i = 0; i < view.Count; i++)
				{
					Assert.Equal("Open", view[i]["Status"]);
					ids[i] = (int)view[i]["Id"];
				}
				Assert.Equal(new int[] { 3, 4, 1 }, ids);
			}
			finally
			{
				Directory.Delete(folder, true);
			}
		}

		[Theory]
		[InlineData("select * from Orders", "Orders", "", "")]
		[InlineData("select a, b from Orders where Qty > 2", "Orders", "Qty > 2", "")]
		[InlineData("select * from Orders order by Date desc, Name", "Orders", "", "Date desc, Name")]
		[InlineData("select * from Orders where Status = 'Open' and Qty > 2 order by Date desc, Name",
			"Orders", "Status = 'Open' and Qty > 2", "Date desc, Name")]
		[InlineData("SELECT * FROM Orders WHERE Qty > 2 ORDER BY Qty", "Orders", "Qty > 2", "Qty")]
		[InlineData("  Select *\r\nFrom Orders\twhere Qty > 2\r\norder \t by Qty  ", "Orders", "Qty > 2", "Qty")]
		[InlineData("select * from Orders where Note = 'from x order by y'", "Orders", "Note = 'from x order by y'", "")]
		[InlineData("select * from Orders where Note = 'it''s where' order by Note", "Orders", "Note = 'it''s where'", "Note")]
		[InlineData("select Wherever from Orderlines where Wherever = 1 order by Orderby", "Orderlines", "Wherever = 1", "Orderby")]
		public void Constructor_SplitsTableWhereAndSort(string command, string table, string where, string sort)
		{
			SQLParseSelect parse = new SQLParseSelect(command);

			Assert.Equal(table, parse.TableName);
			Assert.Equal(where, parse.WhereClause);
			Assert.Equal(sort, parse.SortClause);
		}

		[Theory]
		[InlineData("")]
		[InlineData("delete from Orders")]
		[InlineData("select *")]
		[InlineData("select * from")]
		[InlineData("selectall from Orders")]
		[InlineData("select * from where Qty > 2")]
		[InlineData("select * from Orders group by Qty")]
		public void Constructor_RejectsWhatIsNotASelectFromATable(string command)
		{
			Exception ex = Assert.Throws<Exception>(() => new SQLParseSelect(command));
			Assert.Contains("SQLParseSelect", ex.Message);
		}
	}
}
