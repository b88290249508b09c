using System;
using System.Collections.Generic;
using System.Text;
using System.Reflection;

namespace DORVORIA.Data.Common
{
	public class CustomAdapters
	{
        [ThreadStatic]
        public static StringBuilder TypeList;
		public static List<CustomAdapterInfo> GetAdapters(Assembly caller)
		{
			// One list per thread, reset on every call.
			TypeList = new StringBuilder();
			List<CustomAdapterInfo> retVal = new List<CustomAdapterInfo>();
			// Look for all the types in the caller assmbly
			Type[] types = caller.GetTypes();
			foreach (Type type in types)
			{
                // HTML line breaks are appended, so the list is meant for display in a page.
                TypeList.Append(type.FullName + "<br/>\r\n");
               
				// For each type, look for the CustomTableAdapterAttribute
				MemberInfo memberInfo = type;
				 
				object[] attributes = memberInfo.GetCustomAttributes(false);
				
				foreach (object attribute in attributes)
				{
                    TypeList.Append("Custom Attribute Type: " + attribute.GetType().FullName);
                    if (attribute is CustomTableAdapterAttribute)
					{
						CustomTableAdapterAttribute ctaa =	(CustomTableAdapterAttribute)attribute;
						retVal.Add(new CustomAdapterInfo(ctaa.TableName, ctaa.ColumnName, type, ctaa.Modifiers));
						// Only the first matching attribute per type is used, so one class yields
						// at most one adapter entry.
						break;
					}
				}

			}

			// Return them all in a list
			
			return retVal;
		}
		/// <summary>
		/// Given the lists, validator, table, and column name - get an instance of the TableAdapter
		/// If none are found that match TableName, Column Name - return null
		/// </summary>
		public static ITableAdapter GetCustomAdapter(List<CustomAdapterInfo> list, 
													 DbValidator validator, 
													 string TableName, 
													 string ColumnName)
		{
			// The first adapter whose table and column both match wins; with duplicates for the
			// same pair, list order decides.
			foreach (CustomAdapterInfo cai in list)
			{
				ITableAdapter instance = cai.Instance(validator, TableName, ColumnName);
				if (instance != null)
				return instance;
			}
			return null;
		}

	}
	public class CustomAdapterInfo
	{
		string m_TableName;
		string m_ColumnName;
		Type m_adapterType;
		string m_Modifiers;
		public CustomAdapterInfo(string tableName,
								 string columnName,
								 Type adapterType,
								 string modifiers)
		{
			m_TableName = tableName;
			m_ColumnName = columnName;
			m_Modifiers = modifiers;
			m_adapterType = adapterType;

		}
		public ITableAdapter Instance(DbValidator validator, string TableName, string ColumnName)
		{			if (!Applies(TableName, ColumnName))
			return null;
			
			// Create an instance and return it.
			Type[] types;
			object[] parms;
			if (m_Modifiers == null)
			{
				types = new Type[] { typeof(DbValidator), typeof(string) };
				parms = new object[] { validator, m_ColumnName };

			}
			else
			{
				types = new Type[] { typeof(DbValidator), typeof(string), typeof(string) };
				parms = new object[] { validator, m_ColumnName, m_Modifiers };
			}

			// Modifiers being null picks the two-argument constructor (validator, column);
			// otherwise the adapter needs a third string parameter for the modifiers.
			ConstructorInfo info = m_adapterType.GetConstructor(types);
			if (info == null)
				throw (new Exception(string.Format("Can't find constructor for custom adapter type '{0}'", m_adapterType.Name)));

			ITableAdapter retVal = null;
			try
			{
				// Any exception from the adapter's constructor arrives wrapped by reflection; it is
				// unwrapped and wrapped again here, so callers see the type name with the cause as
				// inner exception.
				retVal = (ITableAdapter) info.Invoke(parms);
			}
			catch (Exception ee)
			{
				throw (new Exception (string.Format("Failed to instantiate custom adapter '{0}'", m_adapterType.Name), ee is TargetInvocationException ? ee.InnerException : ee));
			}

			return retVal;
		}
		private bool Applies(string TableName, string ColumnName)
		{
			// Matching is an exact, case-sensitive string comparison; two null names also match.
			return m_TableName == TableName && m_ColumnName == ColumnName;
		}
	}

}
