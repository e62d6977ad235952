/*
 * Contract for forms shown from an XML template, schema and data.
 */
using System.Windows.Forms;

namespace Renvaren.FieldForms
{
	public interface ITemplateForm
	{
		DialogResult Show(string xmlTemplate, string xsdSchema, string xmlData);
		void SetFormOption(string name, string value);
	}
}
