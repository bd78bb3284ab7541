/*
 * Splits CSV text into rows of string cells in the constructor, supporting quoted cells that
 * contain commas, line breaks or doubled quotes. The first row acts as a header, so cells can be
 * fetched by column name and zero-based data row as well as by raw position.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Procyon
{
	internal class CsvParser
	{
		private List<List<string>> rows = new List<List<string>>();

		private int RowCount { get; set; }
		private int ColumnCount { get; set; }

		/// <summary>
		/// A column past the end of a short row returns an empty string, but a row out of range
		/// throws.
		/// </summary>
		public string Get(int column, int row)
		{
			var rowData = rows[row];
			if (column >= rowData.Count)
			{
				return "";
			}
			return rowData[column];
		}

		public string Get(string index)
		{
			return Get(index, 0);
		}

		/// <summary>
		/// rowM1 counts data rows from zero, and the +1 skips the header. The first header that
		/// matches wins, and an unknown name returns an empty string.
		/// </summary>
		public string Get(string index, int rowM1)
		{
			// header
			var headerData = rows[0];
			for (int i = 0; i < headerData.Count; i++)
			{
				if (headerData[i] == index)
				{
					return Get(i, rowM1 + 1);
				}
			}
			return "";
		}

		public CsvParser(string s)
		{
			var sb = new StringBuilder();

			int i = 0;
			var row = new List<string>();

			bool firstCharacterInColumn = true;

			while (i != s.Length)
			{
				// A row is stored only if it has cells, so blank lines and the second half of
				// "\r\n" add nothing. An empty last cell is dropped, so "a,b,\n" gives the row [a,
				// b].
				if (s[i] == '\r' || s[i] == '\n')
				{
					string word = sb.ToString();
					if (word.Length > 0)
					{
						row.Add(word);
						sb.Clear();
					}
					if (row.Count > 0)
					{
						rows.Add(row);
						row = new List<string>();
					}
					firstCharacterInColumn = true;
					i++;
				}
				else if (s[i] == ',')
				{
					i++;
					row.Add(sb.ToString());
					firstCharacterInColumn = true;
					sb.Clear();
				}
				else if (firstCharacterInColumn && s[i] == '"')
				{
					i++;
					while (i != s.Length)
					{
						if (s[i] == '"')
						{
							// A quote that is the last character of the input closes the cell.
							if (i == s.Length - 1)
							{
								i++;
								break;
							}
							else if (s[i + 1] != '"')
							{
								i++;
								break;
							}
							else
							{
								if (i != s.Length - 1)
								{
									if (s[i + 1] == '"')
									{
										// skip the doubled character, so that each one is read only once
										i++;

										i++;
										sb.Append('"');
									}
								}
							}
						}
						else
						{
							sb.Append(s[i]);
							i++;
						}
					}
				}
				else
				{
					sb.Append(s[i]);
					i++;
					firstCharacterInColumn = false;
				}
			}

			string lastWord = sb.ToString();
			if (lastWord.Length > 0)
			{
				row.Add(lastWord);
			}
			if (row.Count > 0)
			{
				rows.Add(row);
			}

			// ColumnCount is the widest row, since rows can differ in length.
			RowCount = rows.Count;
			ColumnCount = 0;
			for (int j = 0; j < rows.Count; j++)
			{
				ColumnCount = Math.Max(ColumnCount, rows[j].Count);
			}
		}
	}
}
