/*
 * Renders a small markup string from the FormattedText attached property as inline content of a
 * TextBlock or Hyperlink. The string is parsed as XML. Text becomes Runs, b, i and u (or bold,
 * italic and underline) wrap their nested content, and var inserts a property value read from the
 * data context. Elements that used var are kept in static dictionaries and rendered again when
 * their data context raises PropertyChanged for "Loc". They are dropped when unloaded and
 * registered again when loaded. EvaluateString turns the same markup into plain text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;


namespace Fine.Proxima.GuiTest
{
    public static class TextBlockHelper
    {
        public static string GetFormattedText(DependencyObject obj)
        {
            return (string)obj.GetValue(FormattedTextProperty);
        }

        public static void SetFormattedText(DependencyObject obj, string value)
        {
            obj.SetValue(FormattedTextProperty, value);
        }


        /// <summary>
        /// The default is an empty string. The change callback acts only on TextBlock and
        /// Hyperlink; other targets are ignored.
        /// </summary>
        public static readonly DependencyProperty FormattedTextProperty =
            DependencyProperty.RegisterAttached("FormattedText", typeof(string), typeof(TextBlockHelper), new UIPropertyMetadata("", FormattedTextChanged));

        /// <summary>
        /// Only top-level Runs are copied, so text inside formatting tags is lost: "Hi
        /// &lt;b&gt;there&lt;/b&gt;!" gives "Hi !". Top-level var text stays, because adding a
        /// string to Inlines creates a Run. The re-render flag is ignored.
        /// </summary>
        public static string EvaluateString(object dataContext, string value)
        {
            bool necessaryToUpdateDataContext = false;
            Span retvalSpan = (Span)Process(dataContext, value, out necessaryToUpdateDataContext);
            StringBuilder builder = new StringBuilder();
            foreach (var inline in retvalSpan.Inlines)
            {
                var run = inline as Run;
                if (run != null)
                {
                    builder.Append(run.Text);
                }
            }

            return builder.ToString();
        }


        private static void FormattedTextChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            var value = e.NewValue as string;

            TextBlock tb = sender as TextBlock;
            if (tb != null)
            {
                UpdateStringTB(tb, value, true);
            }
            else
            {
                Hyperlink hl = sender as Hyperlink;
                if (hl != null)
                {
                    UpdateStringHL(hl, value, true);
                }
            }
        }

        /// <summary>
        /// Maps each registered TextBlock to its markup source. Being static, it holds the elements
        /// until they are unloaded.
        /// </summary>
        static Dictionary<TextBlock, string> upListTB = new Dictionary<TextBlock, string>();

        /// <summary>
        /// Replaces all inlines with one freshly built Span. register is false when called from the
        /// Loc handler, so the loop over upListTB does not change the dictionary while enumerating
        /// it.
        /// </summary>
        private static void UpdateStringTB(TextBlock textBlock, string value, bool register)
        {
            textBlock.Inlines.Clear();
            bool necessaryToUpdateDataContext = false;
            textBlock.Inlines.Add(Process(textBlock.DataContext, value, out necessaryToUpdateDataContext));
            // The non-short-circuit & gives the same result as &&. An element is registered only
            // if a var was resolved and its data context implements INotifyPropertyChanged.
            if (register & necessaryToUpdateDataContext)
            {
                var inpc = textBlock.DataContext as System.ComponentModel.INotifyPropertyChanged;
                if (inpc != null)
                {
                    upListTB[textBlock] = value;
                    // One subscription a context is enough, as each one re-renders every TextBlock.
                    inpc.PropertyChanged -= Dto_PropertyChangedTB;
                    inpc.PropertyChanged += Dto_PropertyChangedTB;
                    // Removing before adding keeps repeated renders from stacking Unloaded
                    // handlers.
                    textBlock.Unloaded -= TextBlock_Unloaded;
                    textBlock.Unloaded += TextBlock_Unloaded;
                }
            }
        }

        /// <summary>
        /// A TextBlock that leaves the tree is released, and registered again when it is loaded back.
        /// </summary>
        private static void TextBlock_Unloaded(object sender, RoutedEventArgs e)
        {
            var textBlock = (TextBlock)sender;
            textBlock.Unloaded -= TextBlock_Unloaded;
            upListTB.Remove(textBlock);
            // On Loaded, the markup is read back from the element, so the new render uses whatever
            // data context it has then.
            textBlock.Loaded += TextBlock_Loaded;
        }

        private static void TextBlock_Loaded(object sender, RoutedEventArgs e)
        {
            var textBlock = (TextBlock)sender;
            textBlock.Loaded -= TextBlock_Loaded;
            UpdateStringTB(textBlock, GetFormattedText(textBlock), true);
        }

        /// <summary>
        /// Any context raising "Loc" re-renders every registered TextBlock, each against its own
        /// data context. Other property names leave var values as they were.
        /// </summary>
        private static void Dto_PropertyChangedTB(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "Loc")
            {
                foreach (var it in upListTB)
                {
                    UpdateStringTB(it.Key, it.Value, false);
                }
            }
        }

        /// <summary>
        /// The same registry as upListTB, for Hyperlinks.
        /// </summary>
        static Dictionary<Hyperlink, string> upListHL = new Dictionary<Hyperlink, string>();

        /// <summary>
        /// Works like UpdateStringTB, including the register flag and the guarded subscriptions.
        /// </summary>
        private static void UpdateStringHL(Hyperlink hyperlink, string value, bool register)
        {
            hyperlink.Inlines.Clear();
            bool necessaryToUpdateDataContext = false;
            hyperlink.Inlines.Add(Process(hyperlink.DataContext, value, out necessaryToUpdateDataContext));
            if (register & necessaryToUpdateDataContext)
            {
                var inpc = hyperlink.DataContext as System.ComponentModel.INotifyPropertyChanged;
                if (inpc != null)
                {
                    upListHL[hyperlink] = value;
                    inpc.PropertyChanged -= Dto_PropertyChangedHL;
                    inpc.PropertyChanged += Dto_PropertyChangedHL;
                    hyperlink.Unloaded -= Hyperlink_Unloaded;
                    hyperlink.Unloaded += Hyperlink_Unloaded;
                }
            }
        }

        /// <summary>
        /// Same rule as for TextBlocks: released when unloaded, registered again when loaded.
        /// </summary>
        private static void Hyperlink_Unloaded(object sender, RoutedEventArgs e)
        {
            var hyperlink = (Hyperlink)sender;
            hyperlink.Unloaded -= Hyperlink_Unloaded;
            upListHL.Remove(hyperlink);
            hyperlink.Loaded += Hyperlink_Loaded;
        }

        private static void Hyperlink_Loaded(object sender, RoutedEventArgs e)
        {
            var hyperlink = (Hyperlink)sender;
            hyperlink.Loaded -= Hyperlink_Loaded;
            UpdateStringHL(hyperlink, GetFormattedText(hyperlink), true);
        }

        /// <summary>
        /// As for TextBlocks, only "Loc" triggers a re-render of every registered Hyperlink.
        /// </summary>
        private static void Dto_PropertyChangedHL(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "Loc")
            {
                foreach (var it in upListHL)
                {
                    UpdateStringHL(it.Key, it.Value, false);
                }
            }
        }

        /// <summary>
        /// Wrapping the value in &lt;x&gt;...&lt;/x&gt; lets plain text or several sibling tags
        /// parse as one document. A null value gives an empty Span. Malformed markup, or a bare
        /// &amp; or &lt;, makes LoadXml throw. "Press &lt;b&gt;OK&lt;/b&gt;" gives a Span holding
        /// Run "Press " and a Bold around a Span with Run "OK".
        /// </summary>
        private static Inline Process(object dataContext, string value, out bool needupdate)
        {
            needupdate = false;
            var xmlDoc = new XmlDocument();
            xmlDoc.LoadXml("<x>" + value + "</x>");
            Span span = new Span();
            // ChildNodes[0] is the wrapping x element, whose children are the user's markup.
            InternalProcess(dataContext, span, xmlDoc.ChildNodes[0], ref needupdate);
            return span;
        }

        /// <summary>
        /// Children are rendered into subSpan before the tag is looked at, so nesting combines:
        /// &lt;b&gt;&lt;i&gt;t&lt;/i&gt;&lt;/b&gt; becomes Bold(Span(Italic(Span(Run t)))). Tag
        /// names are matched in any case. For an unknown element, the subSpan is built but never
        /// added, so its content does not appear.
        /// </summary>
        private static void InternalProcess(object dataContext, Span span, XmlNode xmlNode, ref  bool needUpdate)
        {
            foreach (XmlNode childNode in xmlNode)
            {
                if (childNode is XmlText)
                    span.Inlines.Add(new Run(childNode.InnerText));
                else if (childNode is XmlElement)
                {
                    Span subSpan = new Span();
                    InternalProcess(dataContext, subSpan, childNode, ref needUpdate);

                    switch (childNode.Name.ToUpper())
                    {
                        case "B":
                        case "BOLD":
                            Bold bold = new Bold(subSpan);
                            span.Inlines.Add(bold);
                            break;
                        case "I":
                        case "ITALIC":
                            Italic italic = new Italic(subSpan);
                            span.Inlines.Add(italic);
                            break;
                        case "U":
                        case "UNDERLINE":
                            Underline underline = new Underline(subSpan);
                            span.Inlines.Add(underline);
                            break;
                        // var needs an id attribute. It reads a public property of the data context
                        // by reflection, and a property returning null fails at ToString. The value
                        // is taken at render time and refreshed on "Loc" and when loaded again.
                        case "VAR":
                            var id = childNode.Attributes["id"].Value;
                            var type = dataContext?.GetType();
                            var member = type?.GetProperty(id);
                            if (member != null)
                            {
                                var memberValue = member.GetValue(dataContext).ToString();
                                span.Inlines.Add(memberValue);
                                // Setting this makes the caller register the element for a
                                // re-render on "Loc".
                                needUpdate = true;
                            }
                            else
                            {
                                // For an unknown property, or no data context yet, the id itself
                                // is shown, so a misspelt name stays visible.
                                span.Inlines.Add(id);
                            }
                            break;
                    }
                }
            }
        }
    }
}
