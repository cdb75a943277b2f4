/*
 * Supplies a report renderer with formatted values, cell formats, merges and row counts from a
 * PRtfDoc's document, and writes edits back to it. The constructor builds the main provider for
 * the main fields. CreateForTable builds per-row providers that share the main provider's
 * editing-row marker. SaveValue, AddTableRow and RemoveTableRow run between StartTraceChanges and
 * StopTraceChanges, then raise FieldChanged for each traced change that CheckChangeProposition
 * admits. Document events reach FieldChanged through the same filter. A table is named "TAB" plus
 * its number, and "MAIN" or an empty name means table 0.
 */
using System.Collections.Generic;
using MELVILIA.Document.Data;
using System;
using MELVILIA.Document.MetaInfo;
using MELVILIA.Document;
using MELVILIA.Report.Document;
using System.Data;
using System.Drawing;

namespace Edi.Models.PdfCnv
{
	/// <summary>
	/// Клас, що використовується для заповнення даними документу
	/// </summary>
	class FormattedValuesProviderVDoc: MELVILIA.DocEngine.FormattedValuesProviderBase
	{
		/// <summary>
		/// Built with the export flag, the document's two null placeholders and its "um_digit"
		/// attribute.
		/// </summary>
		DocValueFormatter _Formatter;
		/// <summary>
		/// The document itself for the main fields, or one table row for a table provider;
		/// SaveValue writes through it.
		/// </summary>
		IDocumentRow _Row;
		/// <summary>
		/// Null for the main provider and for TabNum 0; otherwise table "TAB"+TabNum. It decides
		/// which lookup branch TryGetValue, TryGetProp and TryGetValueRaw take.
		/// </summary>
		IDocumentTable _DocTable;
		bool _ForExport;
		PRtfDoc _PRtfDoc;
		DocStatusImageKind _StatusImage;
		string _CharCode;
		/// <summary>
		/// Every provider made through CreateForTable points at the same main provider, so the
		/// editing-row marker has a single home.
		/// </summary>
		FormattedValuesProviderVDoc _MainProvider;
		/// <summary>
		/// Row being saved, or -1 when no save is running; SaveValue sets and clears it,
		/// CheckChangeProposition reads it.
		/// </summary>
		int _EditingRow;
		/// <summary>
		/// True only when CharCode equals "1010"; handed to each PropertyInfo that TryGetProp
		/// builds.
		/// </summary>
		bool _CheckN8AsBarcode;

		public FormattedValuesProviderVDoc(bool forExport, PRtfDoc rtfDoc, DocStatusImageKind statusImage)
		{
			_ForExport = forExport;
			_PRtfDoc = rtfDoc;
			_StatusImage = statusImage;
			_CharCode = _PRtfDoc.CharCode;
			_CheckN8AsBarcode = _CharCode == "1010";
			_Formatter = new DocValueFormatter(forExport, _PRtfDoc.AllNullFormatedValue, _PRtfDoc.NullFormatedValue, _PRtfDoc.Doc.GetAttribute("um_digit"));
			// Document field changes are forwarded to FieldChanged through the row filter.
			_PRtfDoc.Doc.FieldChange += this._VDoc_FieldChange;
			// The page-data handler is installed only when no delegate is attached yet, so an
			// existing handler is kept.
			if (_PRtfDoc.Doc.PageDataChanged == null || _PRtfDoc.Doc.PageDataChanged.GetInvocationList().Length == 0)
				_PRtfDoc.Doc.PageDataChanged = PageDataChangedHandler;
			_Row = _PRtfDoc.Doc;
			_MainProvider = this;
			_EditingRow = -1;
			// Runs last because it reads _PRtfDoc.Doc.Properties.
			this.InitializeTempStorage();
		}

		private void PageDataChangedHandler(string table, int row, string fieldName)
		{
			if (FieldChanged != null && this.CheckChangeProposition(row))
			{
				// "TAB3" gives Substring(3) = "3", so table 3; "MAIN" or empty gives 0. A name of
				// any other shape makes Convert.ToInt16 throw.
				int tabNum = string.IsNullOrEmpty(table) || table == "MAIN" ? 0 : Convert.ToInt16(table.Substring(3));
				FieldChanged(fieldName, tabNum, row);
			}
		}

		private void _VDoc_FieldChange(object sender, DocumentReportFieldChangeEventArgs args)
		{
			if (FieldChanged != null && this.CheckChangeProposition(args.Row))
			{
				int tabNum = string.IsNullOrEmpty(args.Table) || args.Table == "MAIN" ? 0 : Convert.ToInt16(args.Table.Substring(3));
				FieldChanged(args.Field, tabNum, args.Row);
			}
		}

		/// <summary>
		/// The provider of a row of a table (TabNum 0: the main fields): it reads that row, and the
		/// main provider keeps the row being edited.
		/// </summary>
		public override MELVILIA.DocEngine.FormattedValuesProviderBase CreateForTable(int tabNum, int row)
		{
			// The cast requires the base to return an instance of this class.
			var p = (FormattedValuesProviderVDoc)base.CreateForTable(tabNum, row);
			p._DocTable = tabNum == 0 ? null : _PRtfDoc.Doc.GetTable("TAB" + tabNum.ToString());
			p._Row = p._DocTable == null ? _PRtfDoc.Doc : p._DocTable.GetRow(row);
			// Copied from this provider, so providers created from a child still share the root's
			// main provider.
			p._MainProvider = _MainProvider;
			return p;
		}

		/// <summary>
		/// TabNum - номер таблиці. 0 - головна таблиця документу 
		/// </summary>
		public override int TabNum { get; set; }
		/// <summary>
		/// RowIndex - Індекс поточного рядка документу
		/// </summary>
		public override int RowIndex { get; set; }
		/// <summary>
		/// Guid - GUID документа
		/// </summary>
		public override string Guid { get { return null; } }

		public override string CharCode { get { return _CharCode; } }

		/// <summary>
		/// Повертає кількість рядків в заданій таблиці.
		/// </summary>
		/// <param name="tabNum">Номер таблиці</param>
		/// <returns>Кількість рядків</returns>
		public override int GetTableRowsCount(int tabNum)
		{
			return _PRtfDoc.Doc.GetTableRowCount("TAB" + tabNum.ToString());
		}

		/// <summary>
		/// Повертає значення по імені поля
		/// </summary>
		/// <param name="name">ім’я поля</param>
		/// <param name="value">значення - результат виконання - рядок</param>
		/// <returns></returns>
		public override bool TryGetValue(string name, out string value, ref MELVILIA.DocEngine.Style style)
		{
			// Table providers look the name up among the table's properties and main providers
			// among the document's. A found value is formatted and its cell format is merged into
			// style. On a miss, value is the empty string and the result is false.
			DocumnetRowCellFormat format = null;
			bool result = false;
			value = null;
			if (_DocTable != null)
			{
				PropertyXInfo propInfo = _DocTable.GetPropertyByName(name) as PropertyXInfo;
				if (propInfo != null)
				{
					// A table field with no row still counts as found: the value is empty and the
					// style is left unchanged.
					if (_Row == null)
						value = "";
					else
					{
						value = _Formatter.GetFormattedValue(propInfo, _Row.GetStringValue(propInfo));
						format = _Row.GetFormat(propInfo);
					}
					result = true;
				}
			}
			else
			{
				PropertyXInfo propInfo = _PRtfDoc.Doc.GetPropertyInfoByName(name) as PropertyXInfo;
				if (propInfo != null)
				{
					value = _Formatter.GetFormattedValue(propInfo, _PRtfDoc.Doc.GetStringValue(propInfo));
					format = _PRtfDoc.Doc.GetFormat(propInfo);
					result = true;
				}
			}

			if (format != null)
				style = base.ApplyFormat(style, format);

			if (!result)
				value = string.Empty;

			return result;
		}

		public override DocumentRowMerge[] GetMerges()
		{
			// Only a table provider with a row has merges; the main provider gets null.
			if (_DocTable != null && _Row != null)
				return _Row.GetMerges();
			else
				return null;
		}

		public override bool TryGetProp(string name, out MELVILIA.DocEngine.SimpleVisualDocument.PropertyInfo pInfo)
		{
			PropertyXInfo propInfo;
			if (_DocTable != null)
			{
				propInfo = _DocTable.GetPropertyByName(name) as PropertyXInfo;
				if (propInfo != null)
				{
					// A property whose extended properties contain "hidden" is marked NotPrinting.
					bool hidden = propInfo.ExtendedProperties.Contains("hidden");
					// Both branches read the format from the document, not from _Row.
					DocumnetRowCellFormat format = _PRtfDoc.Doc.GetFormat(propInfo);
					pInfo = new MELVILIA.DocEngine.SimpleVisualDocument.PropertyInfo(propInfo, this.TabNum, _CheckN8AsBarcode)
					{
						Format = format,
						NotPrinting = hidden
					};
					return true;
				}
			}
			else
			{
				propInfo = _PRtfDoc.Doc.GetPropertyInfoByName(name) as PropertyXInfo;
				if (propInfo != null)
				{
					bool hidden = propInfo.ExtendedProperties.Contains("hidden");
					DocumnetRowCellFormat format = _PRtfDoc.Doc.GetFormat(propInfo);
					pInfo = new MELVILIA.DocEngine.SimpleVisualDocument.PropertyInfo(propInfo, this.TabNum, _CheckN8AsBarcode)
					{
						Format = format,
						NotPrinting = hidden
					};
					return true;
				}
			}
			pInfo = null;
			return false;
		}

		/// <summary>
		/// GetTableIndex - визначає таблицю за іменем поля властивості.
		/// </summary>
		/// <param name="propertyName"></param>
		/// <returns></returns>
		public override int GetTableIndex(string propertyName)
		{
			// Main fields win. A name found among the document properties gives 0 before any table
			// is searched.
			if (_PRtfDoc.Doc.GetPropertyInfoByName(propertyName) != null)
				return 0;

			// Scans the TABLE properties. If table "TAB2" holds the name, Substring(3) gives 2. An
			// unknown name also yields 0.
			foreach (PropertyInfo property in _PRtfDoc.Doc.Properties)
			{
				if (property.Type == TypeProperty.TABLE)
				{
					if (_PRtfDoc.Doc.GetTable(property.Name).GetPropertyByName(propertyName) != null)
						return int.Parse(property.Name.Substring(3));
				}
			}

			return 0;
		}

		///<summary>
		/// SaveValue - збереження властивості в документ
		///</summary>
		///<param name="propertyInfo">опис поля</param>
		///<param name="value">значення, яке треба зберегти</param>
		public override void SaveValue(MELVILIA.DocEngine.SimpleVisualDocument.PropertyInfo propertyInfo, object value, bool dictionarySelection)
		{
			// Marks this row as being edited, so traced changes and document events from other
			// table rows are filtered out while saving.
			_MainProvider._EditingRow = this.RowIndex;
			try
			{
				// Tracing collects in ChangedFields every field that this assignment affects,
				// including follow-on changes.
				_PRtfDoc.Doc.StartTraceChanges();
				if (dictionarySelection)
				{
					// A dictionary selection goes through SetTableField with the table name
					// ("MAIN" for TabNum 0) and the value as a string, bypassing the numeric
					// rounding.
					_PRtfDoc.Doc.SetTableField(this.TabNum == 0 ? "MAIN" : "TAB" + this.TabNum.ToString(), this.RowIndex, propertyInfo.PXInfo.Name, value == null ? null : value.ToString());
				}
				else
				{
					// Numeric input is rounded half away from zero to the field's Digits if
					// positive, else to the document's "um_digit". For example, 1.25 with 1 digit
					// becomes 1.3.
					if (value != null && !string.IsNullOrEmpty(value.ToString()) && propertyInfo.PXInfo.Type == MELVILIA.Document.MetaInfo.TypeProperty.NUMERIC)
					{
						double dValue = Convert.ToDouble(value);
						int digit = propertyInfo.PXInfo.Digits.HasValue && propertyInfo.PXInfo.Digits.Value > 0 ? propertyInfo.PXInfo.Digits.Value : Convert.ToInt32(_PRtfDoc.Doc.GetAttribute("um_digit"));
						value = Math.Round(dValue, digit, MidpointRounding.AwayFromZero);
					}
					_Row.SetValue(propertyInfo.PXInfo, value);
				}

				if (this.FieldChanged != null)
				{
					foreach (Document.ChangeField field in _PRtfDoc.Doc.ChangedFields.Values)
					{
						if (this.CheckChangeProposition(field.Row))
						{
							int tabNum = string.IsNullOrEmpty(field.Table) || field.Table == "MAIN" ? 0 : Convert.ToInt16(field.Table.Substring(3));
							// Table changes are reported at this provider's RowIndex and
							// main-field changes at row 0; the traced row is not used.
							this.FieldChanged(field.Field, tabNum, tabNum > 0 ? this.RowIndex : 0);
						}
					}
				}
			}
			finally
			{
				_PRtfDoc.Doc.StopTraceChanges();
			}
			// Clearing the marker lets notifications from every row pass again.
			_MainProvider._EditingRow = -1;
		}

		/// <summary>
		/// Same lookup as TryGetValue, but returns the stored string without formatting or style.
		/// </summary>
		public override bool TryGetValueRaw(string name, out string value)
		{
			if (_DocTable != null)
			{
				PropertyXInfo propInfo = _DocTable.GetPropertyByName(name) as PropertyXInfo;
				if (propInfo != null)
				{
					value = _Row.GetStringValue(propInfo);
					return true;
				}
			}
			else
			{
				PropertyXInfo propInfo = _PRtfDoc.Doc.GetPropertyInfoByName(name) as PropertyXInfo;
				if (propInfo != null)
				{
					value = _PRtfDoc.Doc.GetStringValue(propInfo);
					return true;
				}
			}
			value = string.Empty;
			return false;
		}

		public override string GetRefBookValue(PropertyXInfo propertyXInfo, string value)
		{
			throw new NotImplementedException("FormattedValuesProviderVDoc.GetRefBookValue");
		}

		/// <summary>
		/// Lets outside code raise FieldChanged through the same row filter.
		/// </summary>
		public void CallFieldChanged(string fld, int tab, int row)
		{
			if (this.FieldChanged != null && this.CheckChangeProposition(row))
				this.FieldChanged(fld, tab, row);
		}

		/// <summary>
		/// Passes when no row is being edited, for row 0, or for the edited row. While row 3 is
		/// being saved, changes on rows 0 and 3 are reported and row 5 is not.
		/// </summary>
		private bool CheckChangeProposition(int row)
		{
			return _MainProvider._EditingRow == -1 || row == 0 || row == _MainProvider._EditingRow;
		}

		public override event MELVILIA.DocEngine.DataFieldChanged FieldChanged;

		/// <summary>
		/// The row is inserted before beforeRow. Each admitted traced change is reported under the
		/// table argument and its own traced row.
		/// </summary>
		public override void AddTableRow(int table, int beforeRow)
		{
			try
			{
				_PRtfDoc.Doc.StartTraceChanges();
				_PRtfDoc.Doc.AddTableRow("TAB" + table.ToString(), beforeRow);
				if (FieldChanged != null)
				{
					foreach (Document.ChangeField field in _PRtfDoc.Doc.ChangedFields.Values)
					{
						if (this.CheckChangeProposition(field.Row))
						{
							int tabNum = string.IsNullOrEmpty(field.Table) || field.Table == "MAIN" ? 0 : Convert.ToInt16(field.Table.Substring(3));
							FieldChanged(field.Field, table, field.Row);
						}
					}
				}
			}
			finally
			{
				_PRtfDoc.Doc.StopTraceChanges();
			}
		}

		/// <summary>
		/// Видаляє заданий рядок із вказаної таблиці. Повертає true, якщо таблиця ще не порожня
		/// </summary>
		public override bool RemoveTableRow(int table, int row)
		{
			try
			{
				_PRtfDoc.Doc.StartTraceChanges();
				string name = "TAB" + table.ToString();
				bool tableHasRows;
				// A table with more than one row loses the row. The last row is instead blanked
				// property by property, so the table always keeps one empty row and the method
				// returns false.
				if (_PRtfDoc.Doc.GetTableRowCount(name) > 1)
				{
					_PRtfDoc.Doc.RemoveTableRow(name, row);
					tableHasRows = true;
				}
				else
				{
					//робимо останній рядок таблиці пустим
					IDocumentTable docTable = _PRtfDoc.Doc.GetTable(name);
					IDocumentRow docRow = docTable.GetRow(0);
					foreach (PropertyInfo prop in docTable.Properties)
						docRow.SetValue(prop, null);
					tableHasRows = false;
				}

				if (FieldChanged != null)
				{
					//Сповіщаємо про усі поля, що були змінені
					foreach (Document.ChangeField field in _PRtfDoc.Doc.ChangedFields.Values)
					{
						if (this.CheckChangeProposition(field.Row))
						{
							int tabNum = string.IsNullOrEmpty(field.Table) || field.Table == "MAIN" ? 0 : Convert.ToInt16(field.Table.Substring(3));
							// Reported under the table argument, at this provider's RowIndex for
							// table changes.
							FieldChanged(field.Field, table, tabNum > 0 ? this.RowIndex : 0);
						}
					}
				}
				return tableHasRows;
			}
			finally
			{
				_PRtfDoc.Doc.StopTraceChanges();
			}
		}

		public override List<MELVILIA.DocEngine.ReportSignerItem> SignerImages { get; set; }

		/// <summary>
		/// Each document property whose name starts with one of the listed prefixes gets a null
		/// slot in temp storage. IMGFIELD properties get a slot only when ReportImageFieldInfo
		/// marks them as a user image field, and are also added to _NewImageFields.
		/// </summary>
		protected override void InitializeTempStorage()
		{
			foreach (PropertyInfo pInfo in _PRtfDoc.Doc.Properties)
			{
				if (pInfo.Name.StartsWith("IMAGEFIELD") || pInfo.Name.StartsWith("POSNAME") || pInfo.Name.StartsWith("SIGNERINFO") || pInfo.Name.StartsWith("POSTNAME") || pInfo.Name.StartsWith("IMGFIELD"))
				{
					if (pInfo.Name.StartsWith("IMGFIELD"))
					{
						MELVILIA.DocEngine.ReportImageFieldInfo rProp = new MELVILIA.DocEngine.ReportImageFieldInfo(pInfo as PropertyXInfo);
						if (rProp.UserImageField)
						{
							_NewImageFields.Add(rProp);
							_TempValueStorage[pInfo.Name] = null;
						}
					}
					else
						_TempValueStorage[pInfo.Name] = null;
				}
			}

		}

		public override Bitmap GetStatusStamp()
		{
			// Several statuses share one stamp; any status not listed gives null, so no stamp is
			// drawn.
			switch (_StatusImage)
			{
				case DocStatusImageKind.ERANReg:
				case DocStatusImageKind.PtnAccepted:
				case DocStatusImageKind.GovAccepted:
					return MELVILIA.DocEngine.Resources.Images.imgDocImported;
				case DocStatusImageKind.GovReturned:
				case DocStatusImageKind.PtnReturned:
					return MELVILIA.DocEngine.Resources.Images.imgDocReturned;
				case DocStatusImageKind.PtnDelivered:
					return MELVILIA.DocEngine.Resources.Images.imgDocDelivered;
				case DocStatusImageKind.Blocked:
					return MELVILIA.DocEngine.Resources.Images.blocked;
				case DocStatusImageKind.Canceled:
					return MELVILIA.DocEngine.Resources.Images.imgDocCanceled;
			}
			return null;
		}

		public override Dictionary<string, object> GetRecord(DataTable table, string num, string caption)
		{
			throw new NotImplementedException("FormattedValuesProviderVDoc.GetRecord");
		}
	}
}
