/*
 * Finds table blocks by walking outward from a line while the document reports table lines, and
 * caches each block until the document changes. GetTableInfo first looks for a cached block whose
 * range holds the line; otherwise it builds a new block, stores it and returns it. Every line or
 * document change event empties the whole list, and Dispose unsubscribes all five handlers. One
 * lock guards the list for both lookups and clears.
 */
using System;
using System.Collections.Generic;
using Keza.Model;

namespace Keza.View
{
	/// <summary>
	/// Finds and keeps the TableInfo of each table block. Any change to the document drops the
	/// cached tables, since inserted or removed lines move them.
	/// </summary>
	public class TableInfoCache : IDisposable
	{
		private readonly ViewInfoCache viewInfoCache;
		private readonly Document document;
		private readonly List<TableInfo> tables = new List<TableInfo>();
		private readonly object tablesLock = new object();

		public TableInfoCache(ViewInfoCache viewInfoCache, Document document)
		{
			this.viewInfoCache = viewInfoCache;
			this.document = document;
			// All four line events share one handler that drops every block, since any edit can
			// shift block bounds.
			document.OnUpdateCacheLineModified += Document_OnLinesChanged;
			document.OnUpdateCacheLinesInserted += Document_OnLinesChanged;
			document.OnUpdateCacheLinesRemoved += Document_OnLinesChanged;
			document.OnUpdateCacheLineRefresh += Document_OnLinesChanged;
			document.OnDocumentChanged += Document_OnDocumentChanged;
		}

		/// <summary>
		/// The table block holding the line, or null when the line is not in a table.
		/// </summary>
		public TableInfo GetTableInfo(int logicalLineNumber)
		{
			lock (tablesLock)
			{
				foreach (TableInfo table in tables)
				{
					if (table.StartLine <= logicalLineNumber && logicalLineNumber <= table.EndLine)
					{
						return table;
					}
				}
				if (!document.IsTable(logicalLineNumber))
				{
					return null;
				}
				int startLine = logicalLineNumber, endLine = logicalLineNumber, columns = 0;
				while (document.IsTable(startLine - 1))
				{
					startLine--;
				}
				while (document.IsTable(endLine + 1))
				{
					endLine++;
				}
				for (int line = startLine; line <= endLine; line++)
				{
					// The block takes the widest row's count, so rows with fewer cells don't
					// shrink it.
					columns = Math.Max(columns, MarkdownParseUtilities.GetColumnsFromTableLine(document.GetLogicalLine(line), out _).Length);
				}
				var tableInfo = new TableInfo(startLine, endLine, columns, document, viewInfoCache?.FirstKezaSheet);
				tables.Add(tableInfo);
				return tableInfo;
			}
		}

		public int GetColumnsForTableAt(int logicalLineNumber)
		{
			// A line outside any table counts as one column.
			return GetTableInfo(logicalLineNumber)?.Columns ?? 1;
		}

		public void Dispose()
		{
			document.OnUpdateCacheLineModified -= Document_OnLinesChanged;
			document.OnUpdateCacheLinesInserted -= Document_OnLinesChanged;
			document.OnUpdateCacheLinesRemoved -= Document_OnLinesChanged;
			document.OnUpdateCacheLineRefresh -= Document_OnLinesChanged;
			document.OnDocumentChanged -= Document_OnDocumentChanged;
		}

		private void Document_OnLinesChanged(object sender, TextModifiedEventArgs e)
		{
			Clear();
		}

		private void Document_OnDocumentChanged(object sender, EventArgs e)
		{
			Clear();
		}

		private void Clear()
		{
			lock (tablesLock)
			{
				tables.Clear();
			}
		}
	}
}
