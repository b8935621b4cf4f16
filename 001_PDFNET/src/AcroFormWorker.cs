/*
 * Turns a PDF's interactive form into an anonymous object whose fields list has one entry per
 * widget, so a field drawn in two places gives two entries with the same name. The path overload
 * opens a reader and hands it to the reader overload. That overload walks every field, splits its
 * position array into five-float groups, and for each widget works out the flags, default value,
 * label, checkbox states and the font, size and colour from the default appearance. Most lookups
 * try the widget's value dictionary first and then the merged field dictionary.
 */
using iTextSharp.text.pdf;
using iTextSharp.text;
using System.Collections.Generic;

public class AcroFormWorker
{
	public object ExtractAcroForm(string pdfPath)
	{
		// The reader is disposed when this method returns, and the returned object holds only
		// strings and numbers.
		using var reader = new PdfReader(pdfPath);
		return ExtractAcroForm(reader);
	}

	/// <summary>
	/// Returns an anonymous object holding fields, one entry per field widget; fields is empty when the
	/// form has no fields.
	/// </summary>
	public object ExtractAcroForm(PdfReader reader)
	{
		var form = reader.AcroFields;

		if (reader.AcroForm == null || form.Fields.Count == 0)
		{
			return new
			{
				fields = new List<object>()
			};
		}

		var formResult = new List<object>();

		foreach (var entry in form.Fields)
		{
			string name = entry.Key;
			int type = form.GetFieldType(name);
			var positions = form.GetFieldPositions(name);

			// Each widget takes five floats: the page number, then four rectangle coordinates. A
			// 10-element array therefore means two widgets, read at offsets 0 and 5.
			for (int widgetIndex = 0; widgetIndex < positions.Length / 5; widgetIndex++)
			{
				var item = form.GetFieldItem(name);

				var field = item.GetMerged(widgetIndex);
				var value = item.GetValue(widgetIndex);

				// Field flags (Ff): value > mergedDict
				int ff = value.GetAsNumber(PdfName.Ff)?.IntValue
					?? field.GetAsNumber(PdfName.Ff)?.IntValue
					?? 0;

				// Default value (DV): value > mergedDict
				string defaultValue = value.GetAsString(PdfName.Dv)?.ToUnicodeString()
					?? field.GetAsString(PdfName.Dv)?.ToUnicodeString();

				// Appearance (DA): value > mergedDict
				string appearance = value.GetAsString(PdfName.Da)?.ToString()
					?? field.GetAsString(PdfName.Da)?.ToString();

				// Field flags from widget dictionary
				PdfDictionary widget = item.GetWidget(widgetIndex);
				// F here is the widget's annotation flags, kept apart from the field flags Ff
				// above; a missing F gives 0.
				int flags = widget.GetAsNumber(PdfName.F)?.IntValue ?? 0;

				// Field label: value > mergedDict
				string fieldvalue = form.GetField(name);
				// Push buttons carry no value, so their label is looked up in this order: merged
				// TU, MK caption CA, value TU, widget TU, and finally the field's own name. Other
				// types keep the result of GetField.
				if (type == PdfFormField.FF_PUSHBUTTON || type == AcroFields.FIELD_TYPE_PUSHBUTTON)
				{
					fieldvalue = field.GetAsString(PdfName.Tu)?.ToUnicodeString();

					if (string.IsNullOrEmpty(fieldvalue))
					{
						PdfDictionary mk = field.GetAsDict(PdfName.Mk);
						if (mk != null)
						{
							PdfString caption = mk.GetAsString(PdfName.CA);
							if (caption != null)
							{
								fieldvalue = caption.ToUnicodeString();
							}
						}
					}

					if (string.IsNullOrEmpty(fieldvalue))
					{
						fieldvalue = value.GetAsString(PdfName.Tu)?.ToUnicodeString();
					}

					if (string.IsNullOrEmpty(fieldvalue))
					{
						fieldvalue = widget.GetAsString(PdfName.Tu)?.ToUnicodeString();
					}

					if (string.IsNullOrEmpty(fieldvalue))
					{
						fieldvalue = item.GetMerged(widgetIndex).GetAsString(PdfName.Tu)?.ToUnicodeString();
					}

					if (string.IsNullOrEmpty(fieldvalue))
					{
						fieldvalue = entry.Key;
					}
				}

				// Checkbox/Radio value states
				string buttonExportedValue = null;
				string buttonActiveValue = null;

				if (type == AcroFields.FIELD_TYPE_RADIOBUTTON || type == AcroFields.FIELD_TYPE_CHECKBOX)
				{
					// AS is the state the widget shows now. Both button strings keep the leading
					// slash of the name, as in "/Off".
					buttonExportedValue = widget.GetAsName(PdfName.As)?.ToString(); // current state

					string state = null;
					// Try to get "on" state from appearance dictionary
					var apDict = widget.GetAsDict(PdfName.Ap);
					var normal = apDict?.GetAsDict(PdfName.N);
					if (normal != null)
					{
						// The on-state is the first key in the normal appearance dictionary other
						// than /Off. With no such key, or no AP/N at all, ButtonActiveValue stays
						// null.
						foreach (var key in normal.Keys)
						{
							string stateKey = key.ToString();
							if (stateKey != "/Off")
							{
								state = stateKey;
								break;
							}
						}
					}

					buttonActiveValue = state;
				}

				// Appearance parsed
				string daFont = null;
				float daSize = 0;
				string daColor = null;
				if (!string.IsNullOrEmpty(appearance))
				{
					// Tokens are read left to right, so a later match overwrites an earlier one.
					// For example, "/Helv 12 Tf 0 g" gives font Helv, size 12 and colour "0", and
					// "0 0 1 rg" gives colour "0 0 1". A size token that fails to parse sets
					// daSize to 0.
					string[] tokens = appearance.Split(' ');
					for (int i = 0; i < tokens.Length; i++)
					{
						if (tokens[i].StartsWith("/"))
							daFont = tokens[i].Substring(1);
						if (tokens[i] == "Tf" && i >= 1)
							float.TryParse(tokens[i - 1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out daSize);
						if (tokens[i] == "g" && i >= 1)
							daColor = tokens[i - 1];
						else if (tokens[i] == "rg" && i >= 3)
							daColor = $"{tokens[i - 3]} {tokens[i - 2]} {tokens[i - 1]}";
					}
				}

				var rect = new Rectangle(positions[widgetIndex * 5 + 1], positions[widgetIndex * 5 + 2], positions[widgetIndex * 5 + 3], positions[widgetIndex * 5 + 4]);
				formResult.Add(new
				{
					Name = name,
					Type = type,
					Page = (int)positions[widgetIndex * 5],
					Rect = new
					{
						X1 = rect.Left,
						Y1 = rect.Bottom,
						X2 = rect.Right,
						Y2 = rect.Top
					},
					FieldFlags = ff,
					Flags = flags,
					FieldValue = fieldvalue,
					DefaultValue = defaultValue,
					ButtonExportedValue = buttonExportedValue,
					ButtonActiveValue = buttonActiveValue,
					DaFont = daFont,
					DaSize = daSize,
					DaColor = daColor
				});
			}
		}

		return new
		{
			fields = formResult
		};
	}
}
