using System;
using System.Text.RegularExpressions;

namespace Renvaren.FieldForms
{
	/// <summary>
	/// Splits a stored query of the form
	/// <c>select ... from Table [where Filter] [order by Sort]</c> into the table name, a
	/// DataView RowFilter and a DataView Sort. Keywords are matched in any case, as whole words
	/// and not inside quoted strings ('...' with '' as an escaped quote). The column list after
	/// select is ignored.
	/// </summary>
	public class SQLParseSelect
	{
		// Quoted strings, with '' as an escaped quote; an unterminated one runs to the end.
		private static readonly Regex m_sQuoted = new Regex("'(?:[^']|'')*'?");

		private static readonly Regex m_sSelect = new Regex(
			@"^select\b.*?\bfrom\s+(?<table>\S+)(?:\s+where\b(?<where>.*?))?(?:\s+order\s+by\b(?<sort>.*))?$",
			RegexOptions.IgnoreCase | RegexOptions.Singleline);

		private string m_TableName;
		private string m_WhereClause;
		private string m_SortClause;

		/// <summary>
		/// Parses the command; throws an Exception when it is not a select from a table.
		/// </summary>
		public SQLParseSelect(string command)
		{
			string text = (command == null) ? "" : command.Trim();

			// Blank out quoted strings, keeping their length, so that keywords inside them are
			// not seen; the parts are then cut from the original text at the same positions.
			string masked = m_sQuoted.Replace(text, delegate(Match m) { return new string('\'', m.Length); });

			Match match = m_sSelect.Match(masked);
			if(!match.Success)
			{
				throw new Exception("SQLParseSelect: '"+command+"' is not a query of the form 'select ... from Table [where ...] [order by ...]'");
			}
			m_TableName = Part(text, match.Groups["table"]);
			m_WhereClause = Part(text, match.Groups["where"]);
			m_SortClause = Part(text, match.Groups["sort"]);
		}

		/// <summary>
		/// The trimmed text of the original command at the position of a group, or "" when the
		/// group did not take part in the match.
		/// </summary>
		private static string Part(string text, Group group)
		{
			return group.Success ? text.Substring(group.Index, group.Length).Trim() : "";
		}

		/// <summary>
		/// The table after from, which names the TableName.xsd and TableName.xml files.
		/// </summary>
		public string TableName
		{
			get{ return m_TableName; }
		}

		/// <summary>
		/// The filter after where, for DataView.RowFilter; "" when there is none.
		/// </summary>
		public string WhereClause
		{
			get{ return m_WhereClause; }
		}

		/// <summary>
		/// The sort after order by, for DataView.Sort; "" when there is none.
		/// </summary>
		public string SortClause
		{
			get{ return m_SortClause; }
		}
	}
}
