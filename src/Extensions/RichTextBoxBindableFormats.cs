/*
 * Lets a RichTextBox have its content bound as RTF, HTML or one of three plain-text formats
 * through attached string properties; a RichTextEditor is served through the box it wraps. Each
 * property change goes through the shared OnChange, which finds or creates the element's watcher
 * in a weak table. The watcher records which formats are set in a bit vector and loads the new
 * value into the box. When a binding can write back, the watcher also hooks LostKeyboardFocus. On
 * focus loss it saves the box in every set, writable format and assigns the results back, while
 * IsUpdating stops those assignments from reloading the box. The watcher is dropped once no format
 * is set.
 */
using System;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Windows.Data;
using QuadaRo.Windows.Controls.RichTextEditorControl;
using QuadaRo.Windows.Internals;

namespace QuadaRo.Windows.Extensions
{
    public static class RichTextBoxBindableFormats
    {
        /// <summary>
        /// Every format property defaults to this constant instead of null. So the first assignment
        /// on an element takes the watcher's "was set" branch, which clears a bit that is not yet
        /// set and so changes nothing.
        /// </summary>
        private const string DefaultString = "{DE682623-AB1F-4711-974D-EB626DCF8868}";

        private static readonly Type ThisType = typeof (RichTextBoxBindableFormats);

        /// <summary>
        /// Each format property is registered the same way: two-way by default, with its own change
        /// callback, the shared pass-through coercion, and LostFocus as the default trigger for
        /// pushing values back to the source.
        /// </summary>
        public static readonly DependencyProperty RtfProperty =
            DependencyProperty.RegisterAttached("Rtf", typeof (string), ThisType,
                new FrameworkPropertyMetadata(DefaultString,
                    FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                    OnRtfChanged, CoerceText, false, UpdateSourceTrigger.LostFocus));

        public static readonly DependencyProperty HtmlProperty =
            DependencyProperty.RegisterAttached("Html", typeof (string), ThisType,
                new FrameworkPropertyMetadata(DefaultString,
                    FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                    OnHtmlChanged, CoerceText, false, UpdateSourceTrigger.LostFocus));

        public static readonly DependencyProperty ClrTextProperty =
            DependencyProperty.RegisterAttached("ClrText", typeof (string), ThisType,
                new FrameworkPropertyMetadata(DefaultString,
                    FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                    OnClrTextChanged, CoerceText, false, UpdateSourceTrigger.LostFocus));

        public static readonly DependencyProperty OemTextProperty =
            DependencyProperty.RegisterAttached("OemText", typeof (string), ThisType,
                new FrameworkPropertyMetadata(DefaultString,
                    FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                    OnOemTextChanged, CoerceText, false, UpdateSourceTrigger.LostFocus));

        public static readonly DependencyProperty AnsiTextProperty =
            DependencyProperty.RegisterAttached("AnsiText", typeof (string), ThisType,
                new FrameworkPropertyMetadata(DefaultString,
                    FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                    OnAnsiTextChanged, CoerceText, false, UpdateSourceTrigger.LostFocus));

        /// <summary>
        /// One watcher per element. An entry lives only while at least one format property on that
        /// element holds a non-null value, and no longer than the element itself.
        /// </summary>
        private static readonly ConditionalWeakTable<object, RichTextBoxFormatWatcher> Watchers =
            new ConditionalWeakTable<object, RichTextBoxFormatWatcher>();

        #region Properties

        /// <summary>
        /// The Set accessors are also what the watcher calls on focus loss to write the saved
        /// content back into the bound properties.
        /// </summary>
        public static void SetRtf(UIElement element, string value)
        {
            element.SetValue(RtfProperty, value);
        }

        public static string GetRtf(UIElement element)
        {
            return (string) element.GetValue(RtfProperty);
        }

        public static void SetHtml(UIElement element, string value)
        {
            element.SetValue(HtmlProperty, value);
        }

        public static string GetHtml(UIElement element)
        {
            return (string) element.GetValue(HtmlProperty);
        }

        public static void SetClrText(UIElement element, string value)
        {
            element.SetValue(ClrTextProperty, value);
        }

        public static string GetClrText(UIElement element)
        {
            return (string) element.GetValue(ClrTextProperty);
        }

        public static void SetOemText(UIElement element, string value)
        {
            element.SetValue(OemTextProperty, value);
        }

        public static string GetOemText(UIElement element)
        {
            return (string) element.GetValue(OemTextProperty);
        }

        public static void SetAnsiText(UIElement element, string value)
        {
            element.SetValue(AnsiTextProperty, value);
        }

        public static string GetAnsiText(UIElement element)
        {
            return (string) element.GetValue(AnsiTextProperty);
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Each callback only tags the change with its format; ClrText maps to StringFormat and
        /// AnsiText maps to Text.
        /// </summary>
        private static void OnRtfChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            OnChange(d, e, DataFormats.Rtf);
        }

        private static void OnHtmlChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            OnChange(d, e, DataFormats.Html);
        }

        private static void OnClrTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            OnChange(d, e, DataFormats.StringFormat);
        }

        private static void OnOemTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            OnChange(d, e, DataFormats.OemText);
        }

        private static void OnAnsiTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            OnChange(d, e, DataFormats.Text);
        }

        /// <summary>
        /// Common propertyChanged handler.
        /// </summary>
        private static void OnChange(DependencyObject sender, DependencyPropertyChangedEventArgs e, DataFormats format)
        {
            RichTextBoxFormatWatcher watcher;
            // TryGetValue comes first because ConditionalWeakTable.Add throws when the key is
            // already present.
            if(!Watchers.TryGetValue(sender, out watcher))
            {
                // An element that is not a UIElement reaches the constructor as null and makes it
                // throw ArgumentNullException.
                watcher = new RichTextBoxFormatWatcher(sender as UIElement);
                Watchers.Add(sender, watcher);
            }

            // While the watcher writes saved content back on focus loss, the resulting change
            // callbacks land here. Returning keeps the box from being reloaded with its own output
            // and keeps the entry from being removed mid-update.
            if (watcher.IsUpdating)
                return;

            watcher.OnChange(e, format);

            // A change to null clears that format's bit; once no bits remain, the element no
            // longer needs a watcher.
            if (!watcher.IsWatchingFormats)
                Watchers.Remove(sender);
        }

        private static object CoerceText(DependencyObject d, object value)
        {
            return value;
        }
        #endregion

        #region Internal Classes

        /// <summary>
        /// Holds one element's set formats and its update flag, and keeps the box and its format
        /// properties in step in both directions.
        /// </summary>
        private class RichTextBoxFormatWatcher
        {
            private readonly UIElement _owner;
            /// <summary>
            /// Each format's BitVector32 mask is 1 shifted left by its enum value, so each format
            /// has a bit of its own. BitVector32 is a struct; the field must stay non-readonly or
            /// indexer writes would change a copy.
            /// </summary>
            private BitVector32 _formats;

            public RichTextBoxFormatWatcher(UIElement owner)
            {
                if (owner == null)
                    throw new ArgumentNullException("owner");

                _owner = owner;
            }

            /// <summary>
            /// True only inside LostKeyboardFocus; the static OnChange reads it to ignore the
            /// changes that method causes.
            /// </summary>
            public bool IsUpdating { get; private set; }

            public bool IsWatchingFormats
            {
                get { return _formats.Data != 0; }
            }

            /// <summary>
            /// Called by the static watcher.
            /// </summary>
            public void OnChange(DependencyPropertyChangedEventArgs e, DataFormats format)
            {
                // Changed from set to unset
                if (e.OldValue != null)
                {
                    // The old value's bit is cleared before the new value is looked at. A change
                    // between two non-null values therefore ends with the bit set again below,
                    // while a change to null leaves it clear.
                    _formats[1 << (int)format] = false;

                    if (_formats.Data == 0)
                    {
                        // With no format left the handler is detached, so an element whose values
                        // were all cleared stops writing back.
                        _owner.LostKeyboardFocus -= LostKeyboardFocus;
                    }
                }

                // A null new value only unsets the format; the box content is left as it was.
                if (e.NewValue == null)
                    return;

                // The handler is attached once, when the first format whose binding can write
                // back is set; removing it first keeps it from being attached twice.
                if (CanSetFormat(format))
                {
                    _owner.LostKeyboardFocus -= LostKeyboardFocus;
                    _owner.LostKeyboardFocus += LostKeyboardFocus;
                }
                // The bit is set even when the binding is read-only, so IsWatchingFormats stays
                // true; the write-back still checks CanSetFormat for each format.
                _formats[1 << (int)format] = true;

                var rtb = GetRichTextBox();

                string text = e.NewValue as string;
                if (String.IsNullOrWhiteSpace(text))
                {
                    // If the string is empty then simply clear the RichTextbox
                    rtb.SelectAll();
                    rtb.Selection.Text = string.Empty;
                    return;
                }


                // Any exception from loading is caught and dropped, so a value that fails to load
                // does not escape the property-changed callback.
                try
                {
                    RichTextBoxHelper.Load(rtb, text, format, true);
                    // Collapsing the selection to its start point leaves a caret rather than a
                    // selected range.
                    rtb.Selection.Select(rtb.Selection.Start, rtb.Selection.Start);
                }
                catch
                {
                }
            }

            private void LostKeyboardFocus(object sender, System.Windows.Input.KeyboardFocusChangedEventArgs e)
            {
                // When focus moves to no element, the write-back is skipped; it runs only when
                // another element receives keyboard focus.
                if (e.NewFocus == null)
                    return;

                try
                {
                    // Set before any Set call below so that each resulting change callback is
                    // ignored. The finally resets it even if a save throws; without that, every
                    // later change on this element would be ignored.
                    IsUpdating = true;

                    var rtb = GetRichTextBox();

                    // Each format is saved only if its value was set and its binding can write
                    // back. For example, with Rtf bound TwoWay and Html bound OneWay, only the Rtf
                    // property receives the saved content.
                    if (_formats[1 << (int)DataFormats.Rtf] && CanSetFormat(DataFormats.Rtf))
                        SetRtf(_owner, RichTextBoxHelper.Save(rtb, DataFormats.Rtf, true));

                    if (_formats[1 << (int)DataFormats.Html] && CanSetFormat(DataFormats.Html))
                        SetHtml(_owner, RichTextBoxHelper.Save(rtb, DataFormats.Html, true));

                    if (_formats[1 << (int)DataFormats.StringFormat] && CanSetFormat(DataFormats.StringFormat))
                        SetClrText(_owner, RichTextBoxHelper.Save(rtb, DataFormats.StringFormat, true));

                    if (_formats[1 << (int)DataFormats.OemText] && CanSetFormat(DataFormats.OemText))
                        SetOemText(_owner, RichTextBoxHelper.Save(rtb, DataFormats.OemText, true));

                    if (_formats[1 << (int)DataFormats.Text] && CanSetFormat(DataFormats.Text))
                        SetAnsiText(_owner, RichTextBoxHelper.Save(rtb, DataFormats.Text, true));
                }
                finally
                {
                    IsUpdating = false;
                }
            }

            private RichTextBox GetRichTextBox()
            {
                // A RichTextEditor is served through its inner box; any other owner is cast
                // directly, which gives null when it is not a RichTextBox.
                var richTextEditor = _owner as RichTextEditor;
                if (richTextEditor != null)
                    return richTextEditor.RichTextBox;
                return _owner as RichTextBox;
            }

            /// <summary>
            /// Since the property uses an UpdateSourceTrigger of LostFocus,
            /// we cannot check the property bag via GetValue to see if the property has a ValueSource of Binding.
            /// So instead, we get the binding for the FormatProperty being set and check its BindingMode to
            /// see if can set it (ie, the mode is not OneWay or OneTime).
            /// </summary>
            private bool CanSetFormat(DataFormats format)
            {
                var binding = BindingOperations.GetBinding(_owner, FormatProperty(format));
                // Default counts as writable because every format property is registered with
                // BindsTwoWayByDefault, so Default resolves to TwoWay. With no binding at all,
                // there is nothing to write back to.
                return binding != null && (binding.Mode == BindingMode.Default
                    || binding.Mode == BindingMode.OneWayToSource
                    || binding.Mode == BindingMode.TwoWay);
            }

            /// <summary>
            /// The DependencyProperty corresponding to a DataFormat.
            /// </summary>
            private static DependencyProperty FormatProperty(DataFormats format)
            {
                // Any enum value other than the five handled formats throws FormatException, and
                // that exception also reaches callers of CanSetFormat.
                switch (format)
                {
                    case DataFormats.Rtf:
                        return RtfProperty;
                    case DataFormats.Html:
                        return HtmlProperty;
                    case DataFormats.StringFormat:
                        return ClrTextProperty;
                    case DataFormats.OemText:
                        return OemTextProperty;
                    case DataFormats.Text:
                        return AnsiTextProperty;
                    default:
                        throw new FormatException("Unsupported Format");
                }
            }
        }
        #endregion
    }
}
