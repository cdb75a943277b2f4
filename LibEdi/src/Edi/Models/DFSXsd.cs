/*
 * Builds declaration XML from two XSD files and a set of value tables, lists the names declared
 * under a chosen root of an XSD, and joins form codes into one name. MakeXml compiles both schemas
 * and passes each global element to RMakeXml. RMakeXml recurses through sequences and choices and
 * hands value elements to TryWriteXmlVal, which looks the element name up in the tables and writes
 * it through TryWriteXmlElVal. Table key 0 holds single values, and every other key holds rows
 * numbered with ROWNUM. GetXSDRekList rewinds the stream and runs LoadXSDDoc, a forward-only
 * reader pass that does not use the compiled schema.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Schema;

namespace Edi.Models
{
	class DFSXsd
	{
		/// <summary>
		/// Получить полное имя формы. Если не указаны параметры, то свойства принимают значения - "", "000", "00"
		/// </summary>
		/// <param name="c_doc">--SELECT * FROM d_docs do WHERE do.state>=0 ORDER BY do.c_doc </param>
		/// <param name="c_doc_sub">--SELECT * FROM d_docs_sub dos WHERE dos.state>=0 ORDER BY dos.c_doc_sub</param>
		/// <param name="c_doc_ver">--SELECT * FROM d_docs_ver dov WHERE dov.state>=0 ORDER BY dov.c_doc_ver</param>
		/// <returns></returns>
		public static string MakeFormName (string c_doc, string c_doc_sub, string c_doc_ver)
		{
			// Null parts become empty so the padding and concatenation below never meet null, and
			// a null c_doc adds nothing to the name.
			if (c_doc == null) { c_doc = String.Empty; }

			if (c_doc_sub == null) { c_doc_sub = String.Empty; }

			if (c_doc_ver == null) { c_doc_ver = String.Empty; }

			// Only short parts are padded and longer ones pass unchanged, so the result is not
			// fixed-width. Example: ("J12", "1", "5") gives "J12" + "001" + "05" = "J1200105".
			// c_doc itself is never padded.
			if (c_doc_sub.Length < 3) { c_doc_sub = c_doc_sub.PadLeft(3, '0'); }

			if (c_doc_ver.Length < 2) { c_doc_ver = c_doc_ver.PadLeft(2, '0'); }

			return c_doc + c_doc_sub + c_doc_ver;
		}

		/// <summary>
		/// Получить список рекв-in форм с XSD
		/// </summary>
		/// <param name="xsdFS"></param>
		/// <param name="rootNode"></param>
		/// <returns></returns>
		public static List<string> GetXSDRekList (Stream xsdFS, string rootNode)
		{
			List<string> list = new List<string>();

			// A null stream gives an empty list instead of an error.
			if (xsdFS == null) { return list; }

			// Rewinds so a stream that was already read is parsed from its start, which requires a
			// seekable stream.
			xsdFS.Seek(0, SeekOrigin.Begin);

			Queue<string[]> exp_rek_list = new Queue<string[]>();

			LoadXSDDoc(xsdFS, exp_rek_list, rootNode);

			// Each queued entry holds name, nillable, type, choice number and sequence number.
			// Only the name is kept, in queue order, which is the order it was read.
			foreach (string[] item in exp_rek_list) { list.Add(item[0]); }

			return list;
		}

		public static byte[] MakeXml (
			string comTypesFName,
			string docTypesFName,
			Dictionary<int, Dictionary<string, string>[]> tables)
		{
			XmlSchemaSet mSchemaSet = new XmlSchemaSet();
			byte[] mXmlData;

			#region Загружаем XSD
			// Both schemas go into one set so references from one file to the other resolve.
			// FileShare.ReadWrite lets the file open while another process is writing to it.
			using (FileStream inputFS = new FileStream(@comTypesFName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
			{
				mSchemaSet.Add(XmlSchema.Read(inputFS, null));
			}

			using (FileStream inputFS = new FileStream(@docTypesFName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
			{
				mSchemaSet.Add(XmlSchema.Read(inputFS, null));
			}

			// Compiling fills GlobalElements, ElementSchemaType and AttributeUses, which the walk
			// below reads.
			mSchemaSet.Compile();
			#endregion

			#region Формируем XML
			using (MemoryStream msXmlData = new MemoryStream())
			{
				using (XmlTextWriter xtw = new XmlTextWriter(msXmlData, Encoding.GetEncoding("windows-1251")))
				{
					xtw.Formatting = Formatting.Indented;
					xtw.WriteStartDocument();
					// Every global element of both schemas is written at the top level. Only the
					// file name of the document schema is passed on, for the DECLAR location hint.
					foreach (XmlSchemaElement el in mSchemaSet.GlobalElements.Values)
					{
						RMakeXml(el, tables, xtw, Path.GetFileName(docTypesFName), false);
					}
					xtw.WriteEndDocument();
					// Flushing first moves buffered output into the memory stream before ToArray
					// copies it.
					xtw.Flush();

					mXmlData = msXmlData.ToArray();
				}
			}
			#endregion

			return mXmlData;
		}

		/// <summary>
		/// A complex type whose content is a sequence becomes a wrapper element with children
		/// written recursively, and anything else is written as a value element. isChoiceContent
		/// travels down so that required elements reached through a choice are not forced out when
		/// they have no value.
		/// </summary>
		private static void RMakeXml (
			XmlSchemaElement el,
			Dictionary<int, Dictionary<string, string>[]> tables,
			XmlTextWriter wr,
			string schemaName,
			bool isChoiceContent)
		{
			XmlSchemaComplexType cType = el.ElementSchemaType as XmlSchemaComplexType;

			if (cType != null && (cType.ContentTypeParticle as XmlSchemaSequence) != null)
			{
				//Элементы
				var seq = cType.ContentTypeParticle as XmlSchemaSequence;

				// Returning here drops LINKED_DOCS and its whole subtree from the output.
				if (el.Name == @"LINKED_DOCS")
				{
					#region Временно пропускаем LINKED_DOCS
					return;
					#endregion
				}

				wr.WriteStartElement(el.Name);
				// Only DECLAR declares the xsi prefix, and the xsi:nil attributes written further
				// down use that prefix.
				if (el.Name == @"DECLAR")
				{
					wr.WriteAttributeString(@"xmlns:xsi", @"http://www.w3.org/2001/XMLSchema-instance");
					wr.WriteAttributeString(@"xsi:noNamespaceSchemaLocation", schemaName);
				}

				//Входим в рекурсию
				foreach (XmlSchemaObject it in seq.Items)
				{
					XmlSchemaChoice ch = it as XmlSchemaChoice;

					if (ch == null)
					{
						RMakeXml(it as XmlSchemaElement, tables, wr, schemaName, isChoiceContent);
					}
					else
					{
						/* Контент внутри сhоice.
						 * Добавляем по первому не пустому РОВНУМ
						 * В отчете не должно быть пустых строк или РОВНУМ = пусто
						 */
						foreach (XmlSchemaObject chit in ch.Items)
						{
							XmlSchemaElement chel = chit as XmlSchemaElement;
							if (chel != null)
							{
								// Each element alternative is tried with isChoiceContent true, and
								// the first one that writes something stops the scan of later
								// alternatives.
								if (TryWriteXmlVal(chel, tables, wr, true)) { break; }
							}
							else
							{
								XmlSchemaSequence chseq = chit as XmlSchemaSequence;
								if (chseq != null)
								{
									// A sequence alternative does not stop the scan: all of its
									// elements are attempted, and later alternatives are still
									// tried.
									foreach (XmlSchemaObject chit1 in chseq.Items)
									{
										XmlSchemaElement chel1 = chit1 as XmlSchemaElement;
										if (chel1 != null)
										{
											// Elements in a sequence inside a choice are written
											// with isChoiceContent true, so required ones missing
											// from the tables are not emitted empty.
											RMakeXml(chel1, tables, wr, schemaName, true);
										}
									}
								}
							}
						}
					}
				}

				wr.WriteEndElement();
			}
			else
			{
				// Simple types and complex types without a sequence particle, for example
				// attribute-only types, are written as value elements.
				TryWriteXmlVal(el, tables, wr, isChoiceContent);
			}
		}

		/// <summary>
		/// Returns true when at least one element was written. An element whose compiled type
		/// declares a ROWNUM attribute is written once per row from every table with a non-zero
		/// key. Any other element takes one value from the table under key 0.
		/// </summary>
		private static bool TryWriteXmlVal (
			XmlSchemaElement el, 
			Dictionary<int, Dictionary<string, string>[]> tables, 
			XmlTextWriter wr, 
			bool isChoiceContent)
		{
			bool hasRowNum = false;
			bool isWritten = false;
			// k is the ROWNUM value and counts every row dictionary visited across all non-zero
			// tables, whether or not it was written. Example: rows {A:"x"}, {}, {A:"y"} with A
			// optional give A ROWNUM="1" "x" and A ROWNUM="3" "y".
			int k = 1;
			string val = null;

			XmlSchemaComplexType cType = el.ElementSchemaType as XmlSchemaComplexType;
			if (cType != null)
			{
				foreach (DictionaryEntry item in cType.AttributeUses)
				{
					XmlSchemaAttribute attr = item.Value as XmlSchemaAttribute;
					if (attr != null && attr.Name == @"ROWNUM") { hasRowNum = true; break; }
				}
			}

			foreach (KeyValuePair<int, Dictionary<string, string>[]> tbl in tables)
			{
				if (hasRowNum && (tbl.Key != 0))
				{
					foreach (Dictionary<string, string> ts in tbl.Value)
					{
						if (ts.TryGetValue(el.Name, out val))
						{
							TryWriteXmlElVal(el, wr, val, k);
							isWritten = true;
						}
						else
						{
							// Outside a choice, a required element missing from a row is written
							// empty and keeps its row number. Inside a choice the row is left out,
							// so the choice can move on to the next alternative.
							if (el.MinOccurs > 0 && !isChoiceContent)
							{
								TryWriteXmlElVal(el, wr, null, k);
								isWritten = true;
							}
						}
						k += 1;
					}
				}
				else if (!hasRowNum && (tbl.Key == 0))
				{
					foreach (Dictionary<string, string> ts in tbl.Value)
					{
						// The first key-0 dictionary that holds the name supplies the value.
						// Failing that, a required element outside a choice is written empty once.
						if (ts.TryGetValue(el.Name, out val))
						{
							TryWriteXmlElVal(el, wr, val, 0);
							isWritten = true;
							break;
						}
						else
						{
							if (el.MinOccurs > 0 && !isChoiceContent)
							{
								TryWriteXmlElVal(el, wr, null, 0);
								isWritten = true;
								break;
							}
						}
					}
					// Once key 0 has been handled, the remaining tables are not visited.
					break;
				}
			}
			// A false result makes the choice loop in RMakeXml try its next alternative.
			return isWritten;
		}

		private static void TryWriteXmlElVal (XmlSchemaElement el, XmlTextWriter wr, string val, int rownum)
		{
			// A null or empty value on an optional element writes nothing. A rownum of 0 leaves
			// out the ROWNUM attribute.
			if (String.IsNullOrEmpty(val) && el.MinOccurs == 0) { return; }

			wr.WriteStartElement(el.Name);

			if (rownum > 0) { wr.WriteAttributeString(@"ROWNUM", rownum.ToString()); }

			if (String.IsNullOrEmpty(val))
			{
				// An empty required element gets xsi:nil="true" when it is nillable and is
				// otherwise written with no content.
				if (el.IsNillable) { wr.WriteAttributeString(@"xsi:nil", @"true"); }
			}
			else { wr.WriteString(val); }

			wr.WriteEndElement();
		}

		/// <summary>
		/// Загружаем список реквизитов документа.
		/// </summary>
		private static bool LoadXSDDoc (Stream xsdFS, Queue<string[]> exp_rek_map_list, string root_node)
		{
			// When a listed element is not empty its descendants are skipped, so LINKED_DOCS
			// contents stay out of the list, just as MakeXml leaves them out of the XML.
			List<string> ListNodes = new List<string>();
			ListNodes.Add("LINKED_DOCS");

			bool isRootFound = false;

			XmlTextReader tr = new XmlTextReader(xsdFS);
			tr.XmlResolver = null;

			string tmp_name, tmp_type;
			// These flags mark a choice, or a sequence inside a choice. The counters number those
			// groups so that entries in the same group share a number, and entries outside any
			// group get "-1".
			bool tmp_isChoice = false;
			bool tmp_isSequence = false;
			int choiceCount = 0;
			int sequenceCount = 0;

			#region flags
			// While dependentLevel is set, elements deeper than nestedLevel are ignored until the
			// end tag at that depth clears the flag.
			bool dependentLevel = false;
			int nestedLevel = 0;
			#endregion

			while (tr.Read())
			{
				if (tr.NodeType == XmlNodeType.Element)
				{
					if (tr.MoveToFirstAttribute())
					{
						do
						{
							// The match ignores case and tests for a substring, so any name
							// attribute that contains root_node starts a subtree scan.
							if ((tr.Name.ToUpper() == "NAME") && (tr.Value.ToUpper().Contains(root_node.ToUpper())))
							{
								// Moving back from the attribute to the element makes ReadSubtree
								// cover this element and all its descendants.
								tr.MoveToElement();

								isRootFound = true;

								System.Xml.XmlReader rd_sub = tr.ReadSubtree();

								while (rd_sub.Read())
								{
									if (rd_sub.NodeType == XmlNodeType.Element)
									{
										if (!dependentLevel || rd_sub.Depth <= nestedLevel)
										{
											if (tr.Name == @"xs:choice") { tmp_isChoice = true; choiceCount += 1; }
											// xs:sequence может быть в рамках xs:choice
											if (tr.Name == @"xs:sequence" & tmp_isChoice) { tmp_isSequence = true; sequenceCount += 1; }

											// This is read before attribute navigation because
											// IsEmptyElement describes the element node itself.
											bool tmp_isEmpty = rd_sub.IsEmptyElement;
											if (rd_sub.MoveToFirstAttribute())
											{
												tmp_name = String.Empty;
												tmp_type = String.Empty;
												string tmp_lname = String.Empty;
												do
												{
													// A name equal to root_node, ignoring case, is not
													// listed, so the root itself is left out.
													if ((rd_sub.Name == @"name") && (tr.Value.ToUpper() != root_node.ToUpper()))
													{
														tmp_name = rd_sub.Value;

														if (ListNodes.Contains(tmp_name) && !tmp_isEmpty)
														{
															nestedLevel = rd_sub.Depth;
															dependentLevel = true;
														}
													}

													if (rd_sub.Name == @"nillable")
													{
														tmp_lname = rd_sub.Value;
													}

													if (rd_sub.Name == @"type")
													{
														tmp_type = rd_sub.Value;
													}
												}
												while (rd_sub.MoveToNextAttribute());

												// Any node with a name attribute makes an entry,
												// whether it declares an element, an attribute or a
												// type. A missing nillable is stored as "false".
												if (!String.IsNullOrEmpty(tmp_name))
												{
													exp_rek_map_list.Enqueue(
														new string[]
														{
															tmp_name,
															tmp_lname == String.Empty ? "false" : tmp_lname,
															tmp_type,
															tmp_isChoice ? choiceCount.ToString () : "-1",
															tmp_isSequence ? sequenceCount.ToString () : "-1"
														});
												}
											}
										}
									}
									else
									{
										if (tr.NodeType == XmlNodeType.EndElement)
										{
											if (tr.Name == @"xs:choice") { tmp_isChoice = false; }
											// xs:sequence может быть в рамках xs:choice
											if (tr.Name == @"xs:sequence" & tmp_isChoice) { tmp_isSequence = false; }
											// The end tag at the recorded depth closes the skipped
											// element, and listing resumes.
											if (dependentLevel && rd_sub.Depth == nestedLevel)
											{
												dependentLevel = false;
												nestedLevel = 0;
											}
										}
									}
								}

								rd_sub.Close();
							}
						}
						while (tr.MoveToNextAttribute());
					}
				}
			}

			// True once any element matched root_node, even if no entries were queued.
			return isRootFound;
		}
	}
}
