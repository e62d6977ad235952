/*
 * Turns a data source name into a DataView over XML files. ExecuteDataSource first tries the given
 * XML and XSD paths directly. If either is missing, it looks up the file's base name in a Queries
 * table and passes that row's Content to ExecuteCommand. ExecuteCommand parses the text with
 * SQLParseSelect and loads the named table from files whose paths are Connection plus the table
 * name, so Connection must be set first.
 */
using System;
using System.Data;
using System.Xml.Schema;
using System.IO;  
using System.Windows.Forms;
using System.Xml.Serialization;

namespace Renvaren.FieldForms
{
	public class SQLParser
	{
		private string m_Connection = null;

		public SQLParser()
		{
			m_Connection = null;
		}

		public SQLParser(string conn)
		{
			m_Connection  = conn;
		}

		public DataView ExecuteDataSource(ref DataSet queries, string xmlData, string xsdSchema, ref bool isQuery)
		{
			if(File.Exists(xmlData) && File.Exists(xsdSchema))
			{
				isQuery = false;
				DataSet dsData = new DataSet();

				dsData.ReadXmlSchema(xsdSchema);
				dsData.ReadXml(xmlData);

				return new DataView(dsData.Tables[0]);
			}
			// get query
			string sQueryName = Path.GetFileNameWithoutExtension(xmlData);			
			if(queries != null && queries.Tables.Contains("Queries"))
			{
				foreach(DataRow dr in queries.Tables["Queries"].Rows)
				{
					// The first row whose Name equals the base name wins; for example,
					// \Forms\Stock.xml matches Name 'Stock'.
					if(Convert.ToString(dr["Name"]) == sQueryName)
					{
						isQuery = true;
																		
						string sCommand = Convert.ToString(dr["Content"]);
						return ExecuteCommand(sCommand);
					}
				}
			}
			throw new FileNotFoundException("Query '"+sQueryName+"' not found");
		}

		public DataView ExecuteCommand(string command)
		{

			DataTable dta = null;		
			if ( Connection == null)
			{
				throw new ArgumentException("Connection not set!");
			}
			

			SQLParseSelect parse = new SQLParseSelect(command);

			// read a table 
			
			try
			{
				DataSet dsData = new DataSet();
		
				// Connection acts as a folder prefix: with '\Data\' and table Items, this reads
				// '\Data\Items.xsd'.
				dsData.ReadXmlSchema(Connection+parse.TableName+".xsd");
				dsData.ReadXml(Connection+parse.TableName+".xml");
				dta = dsData.Tables[parse.TableName];
			}
			catch
			{
				throw new Exception("SQLParse: Specified table '"+parse.TableName+"' could not be found");
			}

			return new DataView(dta, parse.WhereClause, parse.SortClause, DataViewRowState.ModifiedCurrent|DataViewRowState.CurrentRows);
		}

		public string Connection
		{
			get{ return m_Connection; }
			set{ m_Connection = value;}
		}
	}
}
