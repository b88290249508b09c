/*
 * Tags a class with the table and column it adapts, plus an optional modifiers string that starts
 * null and can only be set as a named attribute argument.
 */
using System;

[AttributeUsage(AttributeTargets.Class)]
public class CustomTableAdapterAttribute : Attribute
{
	// Private fields.
	private string m_TableName;
	private string m_ColumnName;
	private string m_Modifiers;
	// Constructor.
	public CustomTableAdapterAttribute(string tableName,
							string columnName
							)
	{
		m_TableName= tableName;
		m_ColumnName = columnName ;
		m_Modifiers= null;
	}

	// Properties
	public string TableName
	{
		get
		{
			return m_TableName;
		}
	}
	public string ColumnName
	{
		get
		{
			return m_ColumnName;
		}
	}

	/// <summary>
	/// When null, CustomAdapterInfo builds the adapter with (DbValidator, string); otherwise it
	/// passes this value as a third string argument.
	/// </summary>
	public string Modifiers
	{
		set
		{
			m_Modifiers = value;
		}
		get
		{
			return m_Modifiers;
		}
	}
}
