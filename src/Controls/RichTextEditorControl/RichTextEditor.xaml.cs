using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using QuadaRo.Windows.Internals;

namespace QuadaRo.Windows.Controls.RichTextEditorControl
{
	/// <summary>
	/// Provides basic rich text editing features.
	/// </summary>
	public partial class RichTextEditor : INotifyPropertyChanged
	{
		/// <summary>
		/// Offered as choices in the editable size box; typed values outside this list are also
		/// accepted, because SelectedFontSize parses free text.
		/// </summary>
		private static readonly double[] StandardFontSizes = new[]
		{
			3, 4, 5, 6, 6.5, 7, 7.5, 8, 8.5, 9, 9.5, 10, 10.5, 11, 11.5, 12, 12.5, 13, 13.5, 14, 15,
			16, 17, 18, 19, 20, 22, 24, 26, 28, 30, 32, 34, 36, 38, 40, 44, 48, 52, 56, 60, 64, 68,
			72, 76, 80, 88, 96, 104, 112, 120, 128, 136, 144
		};

		private FontFamily _selectedFontFamily;
		private bool _isBold;
		private bool _isItalic;
		private bool _isUnderline;
		private bool _isAlignLeft;
		private bool _isAlignCenter;
		private bool _isAlignRight;
		private bool _isAlignFull;
		private bool _isBulletList;
		private bool _isNumberList;

		/// <summary>
		/// Set while this control itself changes the document or is not yet loaded, so
		/// selection-change events in that window don't refresh the toolbar.
		/// </summary>
		private bool _isUpdating;
		/// <summary>
		/// Set while the toolbar is being refreshed from the caret, so selection events raised by
		/// the font combo don't write the font back into the text.
		/// </summary>
		private bool _updatingVisualState;

		private string _selectedFontSize;

		/// <summary>
		/// Occurs when a property value changes.
		/// </summary>
		public event PropertyChangedEventHandler PropertyChanged;

		/// <summary>
		/// Initializes a new instance of the <see cref="RichTextEditor"/> class.
		/// </summary>
		public RichTextEditor()
		{
			InitializeComponent();
			// Stays true until Loaded, so selection changes raised while the template and content
			// are built don't refresh the toolbar early.
			_isUpdating = true;

			Loaded += (sender, args) => {
				_isUpdating = false;
				UpdateVisualState();
			};
		}

		/// <summary>
		/// Gets or sets the font family.
		/// </summary>
		/// <value>
		/// The font family.
		/// </value>
		public FontFamily SelectedFontFamily
		{
			get => _selectedFontFamily;
			set
			{
				if (_selectedFontFamily == value)
					return;

				_selectedFontFamily = value;
				OnPropertyChanged(nameof(SelectedFontFamily));
			}
		}

		public ICollection<FontFamily> SystemFontFamilies => Fonts.SystemFontFamilies;

		public string SelectedFontSize
		{
			get => _selectedFontSize;
			set
			{
				if (_selectedFontSize == value)
					return;

				_selectedFontSize = value;

				// Partial input such as "1" or "" fails to parse or applies as typed; each
				// keystroke applies immediately because the binding updates on PropertyChanged.
				// A size picked from the list carries the current culture's separator; a typed
				// period, the only one the key filter lets through, parses invariantly. A size the
				// text cannot take, such as 0, is not applied.
				if ((double.TryParse(value, NumberStyles.Float, CultureInfo.CurrentCulture, out var selectedSize)
					|| double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out selectedSize))
					&& TextElement.FontSizeProperty.IsValidValue(selectedSize))
					ApplyPropertyValueToSelectedText(TextElement.FontSizeProperty, selectedSize);

				OnPropertyChanged(nameof(SelectedFontSize));
			}
		}

		public double[] FontSizes => StandardFontSizes;

		/// <summary>
		/// Gets or sets a value indicating whether this <see cref="RichTextEditor"/> is bold.
		/// </summary>
		/// <value>
		///   <c>true</c> if bold; otherwise, <c>false</c>.
		/// </value>
		public bool IsBold
		{
			get => _isBold;
			set
			{
				if (_isBold == value)
					return;

				_isBold = value;
				OnPropertyChanged(nameof(IsBold));
			}
		}

		/// <summary>
		/// Gets or sets a value indicating whether this <see cref="RichTextEditor"/> is italic.
		/// </summary>
		/// <value>
		///   <c>true</c> if italic; otherwise, <c>false</c>.
		/// </value>
		public bool IsItalic
		{
			get => _isItalic;
			set
			{
				if (_isItalic == value)
					return;

				_isItalic = value;
				OnPropertyChanged(nameof(IsItalic));
			}
		}

		/// <summary>
		/// Gets or sets a value indicating whether this instance is underline.
		/// </summary>
		/// <value>
		///   <c>true</c> if this instance is underline; otherwise, <c>false</c>.
		/// </value>
		public bool IsUnderline
		{
			get => _isUnderline;
			set
			{
				if (_isUnderline == value)
					return;

				_isUnderline = value;
				OnPropertyChanged(nameof(IsUnderline));
			}
		}

		/// <summary>
		/// Gets or sets a value indicating whether this instance is aligned left.
		/// </summary>
		/// <value>
		///   <c>true</c> if this instance is aligned left; otherwise, <c>false</c>.
		/// </value>
		public bool IsAlignLeft
		{
			get => _isAlignLeft;
			set
			{
				if (_isAlignLeft == value)
					return;

				_isAlignLeft = value;
				OnPropertyChanged(nameof(IsAlignLeft));
			}
		}

		/// <summary>
		/// Gets or sets a value indicating whether this instance is aligned center.
		/// </summary>
		/// <value>
		///   <c>true</c> if this instance is aligned center; otherwise, <c>false</c>.
		/// </value>
		public bool IsAlignCenter
		{
			get => _isAlignCenter;
			set
			{
				if (_isAlignCenter == value)
					return;

				_isAlignCenter = value;
				OnPropertyChanged(nameof(IsAlignCenter));
			}
		}

		/// <summary>
		/// Gets or sets a value indicating whether this instance is aligned right.
		/// </summary>
		/// <value>
		///   <c>true</c> if this instance is aligned right; otherwise, <c>false</c>.
		/// </value>
		public bool IsAlignRight
		{
			get => _isAlignRight;
			set
			{
				if (_isAlignRight == value)
					return;

				_isAlignRight = value;
				OnPropertyChanged(nameof(IsAlignRight));
			}
		}

		/// <summary>
		/// Gets or sets a value indicating whether this instance is aligned full justified.
		/// </summary>
		/// <value>
		///   <c>true</c> if this instance is aligned full justified; otherwise, <c>false</c>.
		/// </value>
		public bool IsAlignFull
		{
			get => _isAlignFull;
			set
			{
				if (_isAlignFull == value)
					return;

				_isAlignFull = value;
				OnPropertyChanged(nameof(IsAlignFull));
			}
		}

		public bool IsBulletList
		{
			get => _isBulletList;
			set
			{
				if (_isBulletList == value)
					return;

				_isBulletList = value;
				OnPropertyChanged(nameof(IsBulletList));
			}
		}

		public bool IsNumberList
		{
			get => _isNumberList;
			set
			{
				if (_isNumberList == value)
					return;

				_isNumberList = value;
				OnPropertyChanged(nameof(IsNumberList));
			}
		}

		public string Rtf
		{
			get => RichTextBoxHelper.Save(_richTextBox, DataFormats.Rtf, true);
			set
			{
				// Compares against a fresh save of the whole document, so each set serializes the
				// current content once before deciding to load.
				if (string.Equals(Rtf, value, StringComparison.Ordinal))
					return;

				RichTextBoxHelper.Load(_richTextBox, value, DataFormats.Rtf, true);
				OnPropertyChanged(nameof(Rtf));
			}
		}

		public string Html
		{
			get => RichTextBoxHelper.Save(_richTextBox, DataFormats.Html, true);
			set
			{
				if (string.Equals(Html, value, StringComparison.Ordinal))
					return;

				RichTextBoxHelper.Load(_richTextBox, value, DataFormats.Html, true);
				OnPropertyChanged(nameof(Html));
			}
		}

		/// <summary>
		/// Gets the embedded <see cref="RichTextBox"/>.
		/// </summary>
		internal RichTextBox RichTextBox => _richTextBox;

		/// <summary>
		/// Loads the content.
		/// </summary>
		/// <param name="input">The input.</param>
		/// <param name="format">The format.</param>
		/// <param name="replaceExistingContent">if set to <c>true</c> [replace existing content].</param>
		public void Load(string input, DataFormats format = DataFormats.Rtf, bool replaceExistingContent = true)
		{
			RichTextBoxHelper.Load(_richTextBox, input, format, replaceExistingContent);
		}

		/// <summary>
		/// Loads the content.
		/// </summary>
		/// <param name="inputStream">The input stream.</param>
		/// <param name="format">The format.</param>
		/// <param name="replaceExistingContent">if set to <c>true</c> [replace existing content].</param>
		public void LoadStream(Stream inputStream, DataFormats format = DataFormats.Rtf, bool replaceExistingContent = true)
		{
			RichTextBoxHelper.LoadStream(_richTextBox, inputStream, format, replaceExistingContent);
		}

		/// <summary>
		/// Saves the embedded <see cref="RichTextBox"/> contents in the specified format.
		/// </summary>
		/// <param name="format">The format.</param>
		/// <returns>Content in the specified format</returns>
		public string Save(DataFormats format = DataFormats.Rtf, bool saveAllContent = true)
		{
			return RichTextBoxHelper.Save(_richTextBox, format, saveAllContent);
		}

		/// <summary>
		/// Saves this <see cref="T:RichTextEditor" /> content in the specified format.
		/// </summary>
		/// <param name="format">The format.</param>
		/// <returns>Content in the specified format</returns>
		public Stream SaveStream(DataFormats format = DataFormats.Rtf, bool saveAllContent = true)
		{
			return RichTextBoxHelper.SaveStream(_richTextBox, format, saveAllContent);
		}

		private void FontFamilySelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			// Without this guard, refreshing the combo from a mixed selection would apply that
			// font to the whole selection.
			if (_updatingVisualState)
				return;

			// Empty when the combo is cleared; nothing is applied then.
			if (e.AddedItems.Count <= 0)
				return;

			var selectedFont = (FontFamily)e.AddedItems[0];
			ApplyPropertyValueToSelectedText(TextElement.FontFamilyProperty, selectedFont);
		}

		private void IncreaseFontSizeClick(object sender, RoutedEventArgs e)
		{
			// The command goes to the clicked button and reaches the RichTextBox through the
			// button's CommandTarget; the size box is then resynced because the command changes
			// size without a selection event.
			EditingCommands.IncreaseFontSize.Execute(null, sender as IInputElement);
			UpdateSelectedFontSize();
		}

		private void DecreaseFontSizeClick(object sender, RoutedEventArgs e)
		{
			EditingCommands.DecreaseFontSize.Execute(null, sender as IInputElement);
			UpdateSelectedFontSize();
		}

		private void ToggleBulletsClick(object sender, RoutedEventArgs e)
		{
			EditingCommands.ToggleBullets.Execute(null, sender as IInputElement);
			// Toggling a list may not raise SelectionChanged, so the list buttons are refreshed
			// directly.
			UpdateSelectionListType();
		}

		private void ToggleNumberingClick(object sender, RoutedEventArgs e)
		{
			EditingCommands.ToggleNumbering.Execute(null, sender as IInputElement);
			UpdateSelectionListType();
		}

		private void RichTextBoxSelectionChanged(object sender, RoutedEventArgs e)
		{
			if (_isUpdating)
				return;

			UpdateVisualState();
		}

		private void FontSizeLostFocus(object sender, RoutedEventArgs e)
		{
			// Restores the size at the caret when the user leaves the box empty.
			if (string.IsNullOrWhiteSpace(SelectedFontSize))
				UpdateSelectedFontSize();
		}

		private void UpdateVisualState()
		{
			try
			{
				_updatingVisualState = true;
				UpdateSelectedFontFamily();
				UpdateSelectedFontSize();
				UpdateToggleButtonState();
				UpdateSelectionListType();
			}
			finally
			{
				_updatingVisualState = false;
			}
		}

		private void UpdateSelectedFontFamily()
		{
			var value = _richTextBox.Selection.GetPropertyValue(TextElement.FontFamilyProperty);
			var font = value == DependencyProperty.UnsetValue ? null : value as FontFamily;
			if (font != null)
				SelectedFontFamily = font;
		}

		private void UpdateSelectedFontSize()
		{
			var value = _richTextBox.Selection.GetPropertyValue(TextElement.FontSizeProperty);
			// A mixed-size selection returns UnsetValue, shown as an empty box. The field is set
			// directly, so showing the caret's size never applies it back to the text.
			_selectedFontSize = value == DependencyProperty.UnsetValue ? "" : ((double)value).ToString();
			OnPropertyChanged(nameof(SelectedFontSize));
		}

		private void UpdateToggleButtonState()
		{
			UpdateStyleButtonState();
			UpdateAlignmentButtonState();
		}

		private void UpdateStyleButtonState()
		{
			IsBold = IsPropertySet(TextElement.FontWeightProperty, FontWeights.Bold);
			IsItalic = IsPropertySet(TextElement.FontStyleProperty, FontStyles.Italic);
			// Decoration collections compare by reference, so a loaded underline is found by its
			// location instead.
			IsUnderline = _richTextBox.Selection.GetPropertyValue(Inline.TextDecorationsProperty) is TextDecorationCollection decorations
				&& decorations.Any(d => d.Location == TextDecorationLocation.Underline);
		}

		private void UpdateAlignmentButtonState()
		{
			IsAlignLeft = IsPropertySet(Block.TextAlignmentProperty, TextAlignment.Left);
			IsAlignCenter = IsPropertySet(Block.TextAlignmentProperty, TextAlignment.Center);
			IsAlignRight = IsPropertySet(Block.TextAlignmentProperty, TextAlignment.Right);
			IsAlignFull = IsPropertySet(Block.TextAlignmentProperty, TextAlignment.Justify);
		}

		private bool IsPropertySet(DependencyProperty formattingProperty, object expectedValue)
		{
			var currentValue = _richTextBox.Selection.GetPropertyValue(formattingProperty);
			// Mixed or missing values count as not set, so a partly bold selection shows Bold
			// unchecked.
			return currentValue != DependencyProperty.UnsetValue && currentValue != null && currentValue.Equals(expectedValue);
		}

		private void UpdateSelectionListType()
		{
			var p1 = _richTextBox.Selection.Start.Paragraph;
			var p2 = _richTextBox.Selection.End.Paragraph;

			IsBulletList = false;
			IsNumberList = false;

			// A caret outside any paragraph, such as in a table or block container, leaves both
			// list buttons off.
			if (p1 == null || p2 == null)
				return;
			if (!(p1.Parent is ListItem) || !(p2.Parent is ListItem))
				return;
			var item1 = (ListItem)p1.Parent;
			var item2 = (ListItem)p2.Parent;
			// A selection spanning two different lists, or list and non-list text, shows neither
			// list type.
			if (item1.List != item2.List)
				return;

			// Only Disc and Decimal markers are recognized; other marker styles leave both buttons
			// off.
			switch (item1.List?.MarkerStyle ?? TextMarkerStyle.None)
			{
				case TextMarkerStyle.Disc:
					IsBulletList = true;
					break;
				case TextMarkerStyle.Decimal:
					IsNumberList = true;
					break;
			}
		}

		private void ApplyPropertyValueToSelectedText(DependencyProperty formattingProperty, object value)
		{
			// Can be null when the size binding fires before InitializeComponent has assigned the
			// field.
			if (_richTextBox == null) return;
			if (value == null) return;
			try
			{
				// Prevent re-applying changes from changed notification
				_isUpdating = true;

				if (!_richTextBox.Selection.IsEmpty)
				{
					_richTextBox.Selection.ApplyPropertyValue(formattingProperty, value);
					return;
				}

				// If there is no selection, set the active paragraph property value.
				var curCaret = _richTextBox.CaretPosition;
				// Finds the top-level block containing the caret; a caret inside a nested block
				// still matches its outer list or section.
				var activeBlock = _richTextBox.Document.Blocks.FirstOrDefault(x => x.ContentStart.CompareTo(curCaret) <= 0 && x.ContentEnd.CompareTo(curCaret) >= 0);

				// An empty document has no block, so one is added to hold the formatting.
				if (activeBlock == null)
				{
					activeBlock = new Paragraph();
					_richTextBox.Document.Blocks.Add(activeBlock);
				}

				// Equal start and end means the block has no content; there a caret-only
				// ApplyPropertyValue would not persist, so the block's own property is set.
				if (activeBlock.ContentStart.CompareTo(activeBlock.ContentEnd) != 0)
				{
					// The active block has content,
					// so apply the property at the caret instead.
					_richTextBox.Selection.ApplyPropertyValue(formattingProperty, value);
					return;
				}

				// The active block is empty,
				// so apply the property to the block itself.
				if (formattingProperty == TextElement.FontFamilyProperty)
					activeBlock.FontFamily = (FontFamily)value;
				else if (formattingProperty == TextElement.FontSizeProperty)
					activeBlock.FontSize = (double)value;
				else if (formattingProperty == TextElement.ForegroundProperty)
					activeBlock.Foreground = (Brush)value;
				else if (formattingProperty == TextElement.BackgroundProperty)
					activeBlock.Background = (Brush)value;
				else if (formattingProperty == TextElement.FontWeightProperty)
					activeBlock.FontWeight = (FontWeight)value;
				else if (formattingProperty == TextElement.FontStyleProperty)
					activeBlock.FontStyle = (FontStyle)value;
				else if (formattingProperty == Block.TextAlignmentProperty)
					activeBlock.TextAlignment = (TextAlignment)value;
			}
			finally
			{
				// Reset even after the early returns above, since those exit through this finally.
				_isUpdating = false;
			}
		}

		/// <summary>
		/// Limits the size box to digits, one decimal point and editing or navigation keys; every
		/// other key is swallowed.
		/// </summary>
		private void FontSizePreviewKeyDown(object sender, KeyEventArgs e)
		{
			switch (e.Key)
			{
				case Key.D0:
				case Key.NumPad0:
				case Key.D1:
				case Key.NumPad1:
				case Key.D2:
				case Key.NumPad2:
				case Key.D3:
				case Key.NumPad3:
				case Key.D4:
				case Key.NumPad4:
				case Key.D5:
				case Key.NumPad5:
				case Key.D6:
				case Key.NumPad6:
				case Key.D7:
				case Key.NumPad7:
				case Key.D8:
				case Key.NumPad8:
				case Key.D9:
				case Key.NumPad9:
				case Key.Back:
				case Key.Left:
				case Key.Right:
				case Key.Tab:
				case Key.Delete:
				case Key.LeftShift:
				case Key.RightShift:
				case Key.LeftCtrl:
				case Key.RightCtrl:
				case Key.LeftAlt:
				case Key.RightAlt:
				case Key.OemBackTab:
				case Key.Escape:
				case Key.Home:
				case Key.End:
					return;
				case Key.Decimal:
				case Key.OemPeriod:
					// A second period is blocked so the text stays parseable; a culture using a
					// comma separator is not handled here.
					if (SelectedFontSize.Contains("."))
					{
						e.Handled = true;
						return;
					}
					return;
				default:
					// Repeats digit ranges already listed above, so these lines do nothing more.
					if (e.Key >= Key.NumPad0 && e.Key <= Key.NumPad9)
						return;
					if (e.Key >= Key.D0 && e.Key <= Key.D9)
						return;
					e.Handled = true;
					return;
			}
		}

		private void OnPropertyChanged(string propertyName) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
	}
}
