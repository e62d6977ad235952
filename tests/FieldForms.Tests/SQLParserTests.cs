/*
 * Checks that SQLParseSelect splits a select statement into table, where clause and sort clause,
 * and rejects other statements with an exception naming the class.
 */
using System;
using Renvaren.FieldForms;
using Xunit;

namespace FieldForms.Tests
{
	public class SQLParserTests
	{
		/// <summary>
		/// Keywords match in either case, and a from or order by inside a quoted literal stays part
		/// of the where clause.
		/// </summary>
		[Theory]
		[InlineData("select * from Orders", "Orders", "", "")]
		[InlineData("select * from Orders where Status = 'Open' and Qty > 2 order by Date desc, Name",
			"Orders", "Status = 'Open' and Qty > 2", "Date desc, Name")]
		[InlineData("SELECT * FROM Orders WHERE Qty > 2 ORDER BY Qty", "Orders", "Qty > 2", "Qty")]
		[InlineData("select * from Orders where Note = 'from x order by y'", "Orders", "Note = 'from x order by y'", "")]
		public void Constructor_SplitsTableWhereAndSort(string command, string table, string where, string sort)
		{
			SQLParseSelect parse = new SQLParseSelect(command);

			Assert.Equal(table, parse.TableName);
			Assert.Equal(where, parse.WhereClause);
			Assert.Equal(sort, parse.SortClause);
		}

		[Fact]
		public void Constructor_RejectsWhatIsNotASelectFromATable()
		{
			Exception ex = Assert.Throws<Exception>(() => new SQLParseSelect("delete from Orders"));
			Assert.Contains("SQLParseSelect", ex.Message);
		}
	}
}
