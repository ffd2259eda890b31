/*
 * Stand-in for the Windows host's WMI, as System.Management 4.0.0.0, which Mono loads through
 * MONO_PATH ahead of its own (whose classes are not implemented). It answers only
 * "SELECT <properties> FROM Win32_QuickFixEngineering": one instance per non-blank line of the file
 * that WINDOWS_HOTFIXES names, its HotFixID being that line as written. Another class, or no such
 * file, throws ManagementException, as WMI does when it refuses.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;

[assembly: AssemblyVersion("4.0.0.0")]

namespace System.Management
{
	public class ManagementException : SystemException
	{
		public ManagementException(string message) : base(message) { }
	}

	public class ManagementBaseObject : Component
	{
		readonly string hotFixId;
		internal ManagementBaseObject(string hotFixId) { this.hotFixId = hotFixId; }

		public object this[string propertyName]
		{
			get
			{
				if(!string.Equals(propertyName, "HotFixID", StringComparison.OrdinalIgnoreCase))
					throw new ManagementException("Not found: " + propertyName);
				return hotFixId;
			}
		}
	}

	public class ManagementObject : ManagementBaseObject
	{
		internal ManagementObject(string hotFixId) : base(hotFixId) { }
	}

	public class ManagementObjectSearcher : Component
	{
		readonly string query;
		public ManagementObjectSearcher(string queryString) { query = queryString; }

		/// <summary>
		/// Reads the hotfix file on every call, so a change to it or to WINDOWS_HOTFIXES shows at
		/// the next query.
		/// </summary>
		public ManagementObjectCollection Get()
		{
			if(!Regex.IsMatch(query, @"^\s*SELECT\s+\S.*\s+FROM\s+Win32_QuickFixEngineering\s*$", RegexOptions.IgnoreCase))
				throw new ManagementException("Invalid class");
			string file = Environment.GetEnvironmentVariable("WINDOWS_HOTFIXES");
			if(string.IsNullOrEmpty(file) || !File.Exists(file)) throw new ManagementException("Access denied");
			return new ManagementObjectCollection(File.ReadAllLines(file).Where(line => line.Trim().Length > 0)
				.Select(line => new ManagementObject(line)).ToArray());
		}
	}

	public class ManagementObjectCollection : ICollection, IDisposable
	{
		readonly ManagementBaseObject[] items;
		internal ManagementObjectCollection(ManagementBaseObject[] items) { this.items = items; }

		public int Count { get { return items.Length; } }
		public bool IsSynchronized { get { return false; } }
		public object SyncRoot { get { return this; } }
		public void CopyTo(Array array, int index) { items.CopyTo(array, index); }
		public void Dispose() { }
		public ManagementObjectEnumerator GetEnumerator() { return new ManagementObjectEnumerator(items); }
		IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }

		public class ManagementObjectEnumerator : IEnumerator, IDisposable
		{
			readonly ManagementBaseObject[] items;
			int position = -1;
			internal ManagementObjectEnumerator(ManagementBaseObject[] items) { this.items = items; }

			public ManagementBaseObject Current { get { return items[position]; } }
			object IEnumerator.Current { get { return Current; } }
			public bool MoveNext() { return ++position < items.Length; }
			public void Reset() { position = -1; }
			public void Dispose() { }
		}
	}
}
