/*
 * Exception whose message names a form data field missing from an HTTP response.
 */
using System;

namespace ConnectorWFMV3
{
	public class FormDataException : Exception
	{
		public FormDataException(string field_name) : base(string.Format("Unable to get the form data field named '{0}' from the http response.", field_name))
		{
		}
	}
}
