/*
 * Builds a WPF data-entry form inside this grid from the XML in a Graphic's Form element, and
 * writes each edit back through Graphic.SetFormData. The build runs once, on the first DataContext
 * change that supplies a Graphic with a Form. Each top-level field becomes a labelled row, and
 * each category becomes a table of rows. HandleField picks a control from the field's type
 * attribute, and the Create methods give it an initial value through DefaultReader. That value is
 * the stored form data if present, otherwise the field's default attribute, which is then also
 * stored. Every control carries its field id in Tag, and the change handlers use it as the key for
 * SetFormData.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Xml.Linq;
using System.Windows.Input;
using System.Xml.XPath;

using Xceed.Wpf.Toolkit;
using Lanrilin.Magma.Playout.Core;

namespace Lanrilin.Magma.Playout.Controls.Form
{
	/// <summary>
	/// Interaction logic for FormView.xaml
	/// </summary>
	public partial class FormView : Grid
	{
		/// <summary>
		/// Widths and heights are in WPF device-independent units. The label width is also the
		/// first column of category tables, so standalone labels and table row headings line up.
		/// </summary>
		private static readonly int N_LABEL_WIDTH = 200;
		private static readonly int N_COMBO_WIDTH = 200;
		
		private static readonly int N_TABLE_HEADER_HEIGHT = 30;
		private static readonly int N_ROW_MARGIN = 5;
		private static readonly int N_FIELD_MARGIN = 2;

		/// <summary>
		/// XML element and attribute names read from the form definition. theFieldAttribute and
		/// theCategoryAttribute are compared against element names, not attributes.
		/// </summary>
		private const string theCaptionAttribute			= "caption";
		private const string theFieldAttribute				= "field";
		private const string theCategoryAttribute			= "category";
		
		private const string theIdAttribute					= "id";
		private const string theListIdAttribute				= "listid";
		private const string theTypeAttribute				= "type";
		private const string theDefaultAttribute			= "default";

		/// <summary>
		/// Accepted values of the type attribute. "boolean"/"bool" and "integer"/"int" are aliases,
		/// and any other value falls through to a text box.
		/// </summary>
		private const string theListTypeAttribute			= "list";
		private const string theBooleanTypeAttribute		= "boolean";
		private const string theBoolTypeAttribute			= "bool";
		private const string theIntegerTypeAttribute		= "integer";
		private const string theIntTypeAttribute			= "int";
		private const string theFloatTypeAttribute			= "float";
		private const string theDateTypeAttribute			= "date";
		private const string theStringTypeAttribute			= "string";

		/// <summary>
		/// Optional numeric-field attributes. min, max and increment are parsed as the field's
		/// numeric type, and format is passed through unchanged as the control's format string.
		/// </summary>
		private const string theMinAttribute				= "min";
		private const string theMaxAttribute				= "max";
		private const string theIncrementAttribute			= "increment";
		private const string theFormatAttribute				= "format";

		private const string theWatermarkText				= "Enter Value";

		public FormView()
		{
			this.InitializeComponent();
			// The form cannot be built here because DataContext is normally not yet set when the
			// constructor runs.
			this.DataContextChanged += FormViewDataContextChanged;
		}

		private void FieldListSelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			var graphic = DataContext as Graphic;
			if ((graphic == null) || (graphic.Form == null) || !(sender is ComboBox aComboBox))
				return;


			// Tag holds the field id set by HandleField. SelectedItem is a ListItem from ReadList,
			// so its Id, not its display text, is what gets stored.
			var ItemId = aComboBox.Tag as string;
			if (ItemId != null)
				graphic.SetFormData(ItemId, ((ListItem)aComboBox.SelectedItem).Id);
		}

		/// <summary>
		/// Text is committed only when focus leaves the box, not on each keystroke, so Graphic sees
		/// one update per edit.
		/// </summary>
		private void FieldStringLostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
		{
			string FormatData(string source)
			{
				if (string.IsNullOrWhiteSpace(source))
					return source;

				try
				{
					// With AcceptsReturn on, Enter inserts "\r\n", which is reduced to "\n" here.
					// For example, "a\r\nb" is stored as "a\nb".
					return source.Replace("\r\n", "\n");
				}
				catch
				{
					return source;
				}
			}

			var graphic = DataContext as Graphic;
			if ((graphic == null) || (graphic.Form == null) || !(sender is TextBox aTextbox))
				return;

			var ItemId = aTextbox.Tag as string;
			if (ItemId != null)
			{
				// The normalized text is written back into the box so that what is shown matches
				// what is stored.
				aTextbox.Text = FormatData(aTextbox.Text);
				graphic.SetFormData(ItemId, aTextbox.Text);
			}
		}

		/// <summary>
		/// Shared by the Checked and Unchecked lambdas from CreateCheckBox, which pass true or
		/// false explicitly.
		/// </summary>
		private void SetBooleanFieldValue(object sender, bool value)
		{
			var graphic = DataContext as Graphic;
			if ((graphic == null) || (graphic.Form == null) || !(sender is CheckBox aCheckbox))
				return;

			var ItemId = aCheckbox.Tag as string;
			if (ItemId != null)
				graphic.SetFormData(ItemId, value);
		}

		private void SetIntegerValue(object sender, RoutedPropertyChangedEventArgs<object> e)
		{
			var graphic = DataContext as Graphic;
			// A cleared up-down has a null Value. That case is ignored, so the graphic keeps its
			// last stored number.
			if ((graphic == null) || (graphic.Form == null) || !(sender is IntegerUpDown aControl) || !aControl.Value.HasValue)
				return;

			var ItemId = aControl.Tag as string;
			if (ItemId != null)
				graphic.SetFormData(ItemId, aControl.Value.Value);
		}

		private void SetFloatValue(object sender, RoutedPropertyChangedEventArgs<object> e)
		{
			var graphic = DataContext as Graphic;
			if ((graphic == null) || (graphic.Form == null) || !(sender is DoubleUpDown aControl) || !aControl.Value.HasValue)
				return;

			var ItemId = aControl.Tag as string;
			if (ItemId != null)
				graphic.SetFormData(ItemId, aControl.Value.Value);
		}

		private void SetDateTimeFieldValue(object sender, RoutedPropertyChangedEventArgs<object> e)
		{
			var graphic = DataContext as Graphic;
			if ((graphic == null) || (graphic.Form == null) || !(sender is DateTimePicker aControl) || !aControl.Value.HasValue)
				return;

			var ItemId = aControl.Tag as string;
			if (ItemId != null)
				graphic.SetFormData(ItemId, aControl.Value.Value.ToString(System.Globalization.CultureInfo.CurrentCulture));
		}

		private void FormViewDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
    		var graphic = DataContext as Graphic;
			// If this DataContext is not yet a usable Graphic, the handler stays attached and
			// waits for a later change.
			if ((graphic == null) || (graphic.Form == null))
				return;

			//we need to trigger Inizialisation only once
			DataContextChanged -= FormViewDataContextChanged;

			// The XPath picks only direct children of the Form element, in document order. Rows
			// therefore appear in the same order as the XML.
			var allChildren = graphic.Form.XPathSelectElements("field|category");
			foreach (var child in allChildren)
			{
				if (child.Name == theFieldAttribute)
					HandleFieldStandalone(child);
				else
					HandleOuterCategory(child);
			}
		}

		/// <summary>
		/// Returns the stored value for id if there is one. Otherwise it returns the parsed default
		/// attribute and stores it in the graphic as a side effect.
		/// </summary>
		private static T GetValueOrDefault<T>(Graphic graphic, XElement xField, string id)
		{
			return DefaultReader.Read<T>(graphic, xField, id);
		}

		/// <summary>
		/// Returns null when the field has no id or its control cannot be built. Both callers then
		/// skip the field.
		/// </summary>
		private Control HandleField(XElement xField)
		{
			var graphic = DataContext as Graphic;
			if ((graphic == null) || (graphic.Form == null))
				return null;

			var attribName = xField.Attribute(theIdAttribute)?.Value;
			if (string.IsNullOrWhiteSpace(attribName))
				return null;

			// A missing type attribute means string. Unknown types also reach the default branch
			// below and get a text box.
			var type = xField.Attribute(theTypeAttribute)?.Value ?? theStringTypeAttribute;

			Control ret;
			switch (type)
			{
				case theListTypeAttribute:		ret = CreateListControl(graphic, xField, attribName); break;

				case theBooleanTypeAttribute:
				case theBoolTypeAttribute:		ret = CreateCheckBox(graphic, xField, attribName); break;

				case theIntegerTypeAttribute:
				case theIntTypeAttribute:		ret = CreateIntegerControl(graphic, xField, attribName); break;

				case theFloatTypeAttribute:		ret = CreateFloatUpDown(graphic, xField, attribName); break;

				case theDateTypeAttribute:		ret = CreateDateControl(graphic, xField, attribName); break;

				case theStringTypeAttribute:
				default:						ret = CreateTextBox(graphic, xField, attribName); break;
			}

			if (ret == null)
				return null;

			StyleControl(ret);
			ret.ToolTip = attribName;
			// Tag is the key every change handler reads back, so it must equal the id passed to
			// SetFormData.
			ret.Tag = attribName;
			return ret;
		}

		/// <summary>
		/// Returns null when the list is missing or has no usable items, and the field is then
		/// dropped from the form.
		/// </summary>
		private ComboBox CreateListControl(Graphic graphic, XElement xField, string id)
		{
			var sListId = xField.Attribute(theListIdAttribute)?.Value;
			List<ListItem> aoItemSource = ReadList(sListId);
			if (aoItemSource == null || aoItemSource.Count <= 0)
				return null;

			var defaultValue = GetValueOrDefault<string>(graphic, xField, id);
			// The match is an exact, case-sensitive comparison of item ids against the stored or
			// default value.
			int iSelected = aoItemSource.FindIndex(li => string.Equals(li.Id, defaultValue, StringComparison.InvariantCulture));
			// If the value matches no item, the first item is selected and stored. For example, a
			// default of "x" with items "a","b" selects index 0 and stores "a".
			if (iSelected < 0)
			{
				iSelected = 0;
				string firstItemId = aoItemSource[0].Id;
				graphic.SetFormData(id, firstItemId);
			}

			var res = new ComboBox
			{
				Width						= N_COMBO_WIDTH,
				HorizontalAlignment			= HorizontalAlignment.Left,
				ItemsSource					= aoItemSource,
				SelectedValuePath			= "Id",
				DisplayMemberPath			= "Display",
				SelectedIndex				= iSelected,
				Style						= Resources["MagmaFormComboBox"] as Style
			};
			// The handler is attached after SelectedIndex is set in the initializer, so the
			// initial selection does not trigger a write.
			res.SelectionChanged			+= FieldListSelectionChanged;
			return res;
		}

		private TextBox CreateTextBox(Graphic graphic, XElement xField, string id)
		{
			var valueStr = GetValueOrDefault<string>(graphic, xField, id);

			// A missing value comes back as string.Empty from StringDefaultReader, so the box
			// starts empty rather than null.
			var aTextControl = new TextBox
			{
				Text						= valueStr,
				AcceptsReturn				= true,
			};
			aTextControl.LostKeyboardFocus	+= FieldStringLostKeyboardFocus;
			return aTextControl;
		}

		private CheckBox CreateCheckBox(Graphic graphic, XElement xField, string id)
		{
			// An absent value and an unparsable default both give false, the default for bool.
			bool value = GetValueOrDefault<bool>(graphic, xField, id);

			var res = new CheckBox
			{
				IsChecked					= value,
				Style						= Resources["MagmaFormCheckBox"] as Style
			};
			// Each lambda passes a fixed value. Only the Checked and Unchecked events are handled.
			res.Checked						+= (s, _) => SetBooleanFieldValue(s, true);
			res.Unchecked					+= (s, _) => SetBooleanFieldValue(s, false);
			return res;
		}

		private IntegerUpDown CreateIntegerControl(Graphic graphic, XElement xField, string id)
		{
			var value = GetValueOrDefault<int>(graphic, xField, id);

			// Min, max, increment and format come from the field's attributes, and the style and
			// handler are added after construction.
			IntegerUpDown ret = CreateNumericUpDownControl<int, IntegerUpDown>(value, xField);

			ret.Style = Resources["MagmaFormIntegerUpDown"] as Style;
			ret.ValueChanged += SetIntegerValue;
			return ret;
		}

		private DoubleUpDown CreateFloatUpDown(Graphic graphic, XElement xField, string id)
		{
			double value = GetValueOrDefault<double>(graphic, xField, id);

			DoubleUpDown ret = CreateNumericUpDownControl<double, DoubleUpDown>(value, xField);

			ret.Style = Resources["MagmaFormDoubleUpDown"] as Style;
			ret.ValueChanged += SetFloatValue;
			return ret;
		}

		/// <summary>
		/// Returns false for null or empty input, for a type whose converter cannot convert from
		/// string, and for any conversion exception. In each of those cases conversion is set to
		/// default. TControl only has to satisfy the constraints here.
		/// </summary>
		static internal bool TryParseString<TNumeric, TControl>(string s, out TNumeric conversion)
			where TNumeric : struct, IFormattable, IComparable<TNumeric>
			where TControl : NumericUpDown<TNumeric?>, new()
		{
			if (string.IsNullOrEmpty(s))
			{
				conversion = default;
				return false;
			}

			var converter = System.ComponentModel.TypeDescriptor.GetConverter(typeof(TNumeric));
			if (!converter.CanConvertTo(typeof(TNumeric)) || !converter.CanConvertFrom(typeof(string)))
			{
				conversion = default;
				return false;
			}

			try
			{
				conversion = (TNumeric)converter.ConvertFromString(s);
			}
			catch (Exception)
			{
				conversion = default;
				return false;
			}
			return true;
		}

		private static string ReadStringAttribute<TNumeric, TControl>(string attribName, ref NumericFieldContext<TNumeric, TControl> context)
			where TNumeric : struct, IFormattable, IComparable<TNumeric>
			where TControl : NumericUpDown<TNumeric?>, new()
		{
			return ReadAttribute(context.xField, attribName);
		}

		/// <summary>
		/// Returns null when there is no element, the attribute is missing or empty, or the text
		/// does not parse as TNumeric. Callers read null as "not set".
		/// </summary>
		private static TNumeric? ReadNumericAttribute<TNumeric, TControl>(string attribName, ref NumericFieldContext<TNumeric, TControl> context)
			where TNumeric : struct, IFormattable, IComparable<TNumeric>
			where TControl : NumericUpDown<TNumeric?>, new()
		{
			if (context.xField == null)
				return null;

			var attribStr = ReadStringAttribute(attribName, ref context);
			if (string.IsNullOrEmpty(attribStr))
				return null;

			if (!TryParseString<TNumeric, TControl>(attribStr, out var value))
				return null;

			return value;
		}

		/// <summary>
		/// Minimum and Maximum take null when their attribute is absent. Increment and FormatString
		/// keep the control's own values unless the attribute supplies one. For example, a double
		/// field with min="0" max="10" increment="0.5" gives bounds 0 and 10 and a step of 0.5.
		/// </summary>
		private TControl CreateNumericUpDownControl<TNumeric, TControl>(TNumeric value, XElement xField)
			where TNumeric : struct, IFormattable, IComparable<TNumeric>
			where TControl : NumericUpDown<TNumeric?>, new()
		{
			var context = new NumericFieldContext<TNumeric, TControl>
			{
				xField						= xField
			};


			var res = new TControl
			{
				Value						= value,
				TextAlignment				= TextAlignment.Left,
				Watermark					= theWatermarkText,
				Minimum						= ReadNumericAttribute(theMinAttribute, ref context),
				Maximum						= ReadNumericAttribute(theMaxAttribute, ref context),
			};
			res.Increment					= ReadNumericAttribute(theIncrementAttribute, ref context) ?? res.Increment;
			res.FormatString				= ReadStringAttribute(theFormatAttribute, ref context) ?? res.FormatString;
			return res;
		}

		/// <summary>
		/// The stored value is a string, parsed here with the current culture.
		/// </summary>
		private DateTimePicker CreateDateControl(Graphic graphic, XElement xField, string id)
		{
			// An empty or unparsable string shows the current time. That value is not stored until
			// the user changes the date.
			DateTime GetDate(string aDate)
			{
				if (string.IsNullOrEmpty(aDate))
					return DateTime.Now;

				if (!DateTime.TryParse(aDate, System.Globalization.CultureInfo.CurrentCulture, System.Globalization.DateTimeStyles.None, out DateTime Date))
					Date = DateTime.Now;

				return Date;
			}
			var dateStr = GetValueOrDefault<string>(graphic, xField, id);

			var res = new DateTimePicker
			{
				Value						= GetDate(dateStr),
				TextAlignment				= TextAlignment.Left,
			};
			res.Style						= Resources["MagmaFormDateTimePicker"] as Style;

			// A non-blank format switches the picker to a custom format and uses the attribute
			// text as its format string.
			string aFormat = ReadAttribute(xField, theFormatAttribute);
			if (!string.IsNullOrWhiteSpace(aFormat))
			{
				res.Format					= DateTimeFormat.Custom;
				res.FormatString			= aFormat;
			}

			res.ValueChanged				+= SetDateTimeFieldValue;
			return res;
		}

		/// <summary>
		/// Builds a two-column grid with the caption in a fixed-width column and the control
		/// filling the rest. The grid is then appended as a new auto-height row of this view.
		/// </summary>
		private void HandleFieldStandalone(XElement xField)
		{
			var oFieldControl = HandleField(xField);
			if (oFieldControl == null)
				return;

			var group = new Grid
			{
				Margin						= new Thickness(N_ROW_MARGIN)
			};

			group.ColumnDefinitions.Add(new ColumnDefinition
			{
				Width						= new GridLength(N_LABEL_WIDTH)
			});

			group.ColumnDefinitions.Add(new ColumnDefinition
			{
				Width						= new GridLength(1, GridUnitType.Star)
			});

			group.RowDefinitions.Add(new RowDefinition
			{
				Height						= new GridLength(1, GridUnitType.Star)
			});

			group.Children.Add(new Label
			{
				Content						= xField.Attribute(theCaptionAttribute)?.Value,
				Margin						= new Thickness(N_FIELD_MARGIN)
			});

			Grid.SetColumn(oFieldControl, 1);
			group.Children.Add(oFieldControl);

			// The row index is read before the RowDefinition is added, so it points at the row
			// about to be created.
			Grid.SetRow(group, RowDefinitions.Count);
			RowDefinitions.Add(new RowDefinition
			{
				Height						= new GridLength(1, GridUnitType.Auto)
			});

			Children.Add(group);
		}

		/// <summary>
		/// Builds a table whose row 0 holds the category caption plus one column heading per field
		/// of the first nested category. Each nested category then adds a row with its caption in
		/// column 0 and its controls in columns 1 onward.
		/// </summary>
		private void HandleOuterCategory(XElement xOuterCategory)
		{
			var table = new Grid
			{
				Margin						= new Thickness(N_ROW_MARGIN)
			};

			table.ColumnDefinitions.Add(new ColumnDefinition
			{
				Width						= new GridLength(N_LABEL_WIDTH)
			});

			table.RowDefinitions.Add(new RowDefinition
			{
				Height						= new GridLength(N_TABLE_HEADER_HEIGHT)
			});

			table.Children.Add(new Label
			{
				Content						= xOuterCategory.Attribute(theCaptionAttribute)?.Value,
				Margin						= new Thickness(N_FIELD_MARGIN)
			});

			// Only the first nested category supplies the column headings. Later rows are expected
			// to list their fields in the same order.
			var headerFields = xOuterCategory.XPathSelectElements("category[1]/field");
			foreach (var xOuterField in headerFields)
			{
				var lbl = new Label
				{
					Content					= xOuterField.Attribute(theCaptionAttribute)?.Value,
					Margin					= new Thickness(N_FIELD_MARGIN),
					HorizontalAlignment		= HorizontalAlignment.Center,
				};

				// The column index is taken before its definition is added, so the first heading
				// lands in column 1, next to the label column.
				Grid.SetColumn(lbl, table.ColumnDefinitions.Count);

				table.ColumnDefinitions.Add(new ColumnDefinition
				{
					Width					= new GridLength(1, GridUnitType.Star)
				});

				table.Children.Add(lbl);
			}

			var rowCategories = xOuterCategory.XPathSelectElements(theCategoryAttribute);
			foreach (var xHorizontalCategory in rowCategories)
			{
				// Heading
				var header = new Label
				{
					Content					= xHorizontalCategory.Attribute(theCaptionAttribute)?.Value,
					Margin					= new Thickness(N_FIELD_MARGIN),
				};

				Grid.SetRow(header, table.RowDefinitions.Count);
				table.Children.Add(header);

				// The counter is advanced even for fields that yield no control. The remaining
				// controls therefore stay under their headings, so a dropped second field leaves
				// column 2 empty.
				int anColumnCounter = 0;
				var childrenFields = xHorizontalCategory.XPathSelectElements(theFieldAttribute);
				foreach (var xField in childrenFields)
				{
					var fieldControl = HandleField(xField);
					if (fieldControl == null)
					{
						anColumnCounter = anColumnCounter + 1;
						continue;
					}

					if (fieldControl is ComboBox)
						fieldControl.HorizontalAlignment = HorizontalAlignment.Center;

					Grid.SetRow(fieldControl, table.RowDefinitions.Count);
					// The increment runs before placement, so the first control goes to column 1,
					// matching the first heading.
					Grid.SetColumn(fieldControl, anColumnCounter = anColumnCounter + 1);
					table.Children.Add(fieldControl);
				}

				// The row definition is added after the row's children are placed, since their row
				// index was read from the count before this addition.
				table.RowDefinitions.Add(new RowDefinition
				{
					Height					= new GridLength(1, GridUnitType.Auto)
				});
			}

			Grid.SetRow(table, RowDefinitions.Count);
			RowDefinitions.Add(new RowDefinition
			{
				Height						= new GridLength(1, GridUnitType.Auto)
			});

			Children.Add(table);
		}
		#region Form File Access
		/// <summary>
		/// Collects the items of every lists/list element whose id matches exactly. Items with a
		/// blank id or blank text are skipped, and display text is trimmed. Returns null, not an
		/// empty list, when nothing qualifies.
		/// </summary>
		private List<ListItem> ReadList(string sListId)
		{
			var graphic = DataContext as Graphic;
			if ((graphic == null) || (graphic.Form == null))
				return null;

			if (string.IsNullOrWhiteSpace(sListId))
				return null;

			List<ListItem> aoItemSource = null;

			var allChildren = graphic.Form.XPathSelectElements("lists/list")
				.Where(xList => string.Equals(xList.Attribute(theIdAttribute)?.Value, sListId, StringComparison.Ordinal))
				.Elements("item");
			foreach (XElement child in allChildren)
			{
				var id = child.Attribute(theIdAttribute)?.Value;
				if (string.IsNullOrWhiteSpace(id) || string.IsNullOrWhiteSpace(child.Value))
					continue;

				if (aoItemSource == null)
					aoItemSource = new List<ListItem>();

				aoItemSource.Add(new ListItem
				{
					Id						= id,
					Display					= child.Value.Trim()
				});
			}

			return aoItemSource;
		}

		private static void StyleControl(Control control)
		{
			if (control == null)
				return;

			control.Margin = new Thickness(N_FIELD_MARGIN);
		}

		/// <summary>
		/// Maps a requested value type to a reader. string uses string.Empty as its fallback, and
		/// every other type falls back to default(T).
		/// </summary>
		private static class DefaultReader
		{
			public interface IDefaultReader
			{
			}
			public interface IDefaultReader<T> : IDefaultReader
			{
				T ReadDefault(Graphic graphic, XElement xField, string id);
			}
			class StandardDefault<T> : IDefaultReader<T>
			{
				public T ReadDefault(Graphic graphic, XElement xField, string id)
				{
					return AGetValueOrDefault<T>(graphic, xField, id);
				}
			}
			class StringDefaultReader : IDefaultReader<string>
			{
				public string ReadDefault(Graphic graphic, XElement xField, string id)
				{
					return AGetValueOrDefault<string>(graphic, xField, id, string.Empty);
				}
			}

			static readonly Dictionary<Type, IDefaultReader> readers = new Dictionary<Type, IDefaultReader>()
			{
				{ typeof(string), new StringDefaultReader() },
				{ typeof(bool),   new StandardDefault<bool>() },
				{ typeof(int),    new StandardDefault<int>() },
				{ typeof(double), new StandardDefault<double>() },
			};

			/// <summary>
			/// Types not in the dictionary get a fresh StandardDefault&lt;T&gt;, so any T is
			/// accepted.
			/// </summary>
			public static T Read<T>(Graphic graphic, XElement xField, string id)
			{
				if (!readers.TryGetValue(typeof(T), out var _reader))
				{
					_reader = new StandardDefault<T>();
				}

				return (_reader is IDefaultReader<T> standardReader)
					? standardReader.ReadDefault(graphic, xField, id)
					: default;
			}

			#region Old/legacy stuff
			/// <summary>
			/// Stored form data takes priority. Otherwise the default attribute is parsed, and a
			/// missing, blank or unparsable attribute gives aDefaultValue. The chosen value is
			/// always written back through SetFormData before it is returned.
			/// </summary>
			static private T AGetValueOrDefault<T>(Graphic graphic, XElement xField, string id, T aDefaultValue = default)
			{
				T GetDefault()
				{
					// A null element gives default(T), not aDefaultValue.
					if (xField == null)
						return default;

					var oDefaultValue = xField.Attribute(theDefaultAttribute);
					if (oDefaultValue == null)
						return aDefaultValue;

					var Value = oDefaultValue.Value;
					if (string.IsNullOrWhiteSpace(Value))
						return aDefaultValue;

					if (!TryParseString<T>(Value, out T res))
						return aDefaultValue;

					return res;
				}

				if (graphic == null)
					return default;

				if (graphic.HasFormData(id))
					return graphic.GetFormData<T>(id);

				var defaultValue = GetDefault();
				graphic.SetFormData(id, defaultValue);
				return defaultValue;
			}

			internal static bool TryParseString<T>(string s, out T conversion)
			{
				if (string.IsNullOrEmpty(s))
				{
					conversion = default(T);
					return false;
				}

				var converter = System.ComponentModel.TypeDescriptor.GetConverter(typeof(T));
				if (!converter.CanConvertFrom(typeof(string)))
				{
					conversion = default(T);
					return false;
				}

				conversion = (T)converter.ConvertFromString(s);
				return true;
			}
			#endregion Old/legacy stuff
		}

		#endregion Form File Access

		/// <summary>
		/// The property names Id and Display are referenced as strings by the combo box's
		/// SelectedValuePath and DisplayMemberPath, so renaming them breaks the binding.
		/// </summary>
		private class ListItem
		{
			public string Id { get; set; }
			public string Display { get; set; }
		}

		#region Generics Access
		private static string ReadAttribute(XElement xField, string attribName)
		{
			// questo metodo non lancia eccezioni

			return (xField == null || string.IsNullOrEmpty(attribName))
				? null
				: xField.Attribute(attribName)?.Value;
		}

		/// <summary>
		/// Carries the field element through the numeric attribute readers by reference.
		/// </summary>
		private struct NumericFieldContext<TNumeric, TControl>
			where TNumeric : struct, IFormattable, IComparable<TNumeric>
			where TControl : NumericUpDown<TNumeric?>, new()
		{
			public XElement xField;
		}
		#endregion Generics Access
	}
}
