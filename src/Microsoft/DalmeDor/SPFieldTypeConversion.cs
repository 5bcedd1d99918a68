/*
 * Maps a SharePoint field's type name to the CLR type of its DataTable column. Each listed name
 * gets bool, int, double, DateTime or Guid, and any other name falls back to string.
 */
using System;

namespace Microsoft.DalmeDor
{
    internal class SPFieldTypeConversion
    {
        internal static Type GetTypeFromTypeAsString(string fieldType)
        {
            switch (fieldType)
            {
                case "Boolean":
                case "Attachments":
                case "CrossProjectLink":
                case "Recurrence":
                    return typeof(bool);
                case "Counter":
                case "Integer":
                case "MaxItems":
                case "ModStat":
                    return typeof(int);
                case "Currency":
                case "Number":
                case "Decimal":
                    return typeof(double);
                case "DateTime":
                    return typeof(DateTime); 
                case "Guid":
                    return typeof(Guid);
                // Unlisted names, null and the empty string all land here, so every column always
                // gets a type.
                default:
                    return typeof(string);
            }
        }
    }
}
