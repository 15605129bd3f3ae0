/*
 * Builds the list-row data templates at runtime by parsing XAML strings, and defines the two value
 * converters those templates use. Each template factory passes its markup to LoadTemplate, which
 * wraps it in a DataTemplate root carrying the namespace declarations. The converters are created
 * inside each template's resources through the local prefix and hand their decision to static
 * helpers on MainPage.
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Markup;

namespace CaseTracker.App
{
    public sealed partial class MainPage : Page
    {
        /// <summary>
        /// Declared once on the template root, so nested elements, including inner DataTemplates,
        /// share them; local maps to this CLR namespace so the converters below resolve.
        /// </summary>
        private const string TemplateNamespaces =
            "xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" " +
            "xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\" " +
            "xmlns:local=\"using:CaseTracker.App\"";

        private static DataTemplate LoadTemplate(string content)
        {
            // Markup is concatenated without escaping, so content must be well-formed XAML; parse
            // errors surface only when a factory is called, not at build time.
            return (DataTemplate)XamlReader.Load("<DataTemplate " + TemplateNamespaces + ">" + content + "</DataTemplate>");
        }

        // History entry: title, source, date and detail.
        internal static DataTemplate CreateHistoryRowTemplate()
        {
            return LoadTemplate(
                "<StackPanel>" +
                "<TextBlock Text=\"{Binding Title}\"/>" +
                "<TextBlock Text=\"{Binding Source}\"/>" +
                "<TextBlock Text=\"{Binding Date}\"/>" +
                "<TextBlock Text=\"{Binding Detail}\"/>" +
                "</StackPanel>");
        }

        // Change record with its changed fields; description and comparison notice show only when they have text.
        internal static DataTemplate CreateCaseChangeHistoryRowTemplate()
        {
            // The inner DataTemplate binds against each element of Fields, while the outer
            // bindings use the row object; the converter resource is declared per StackPanel, so
            // each row instance gets its own.
            return LoadTemplate(
                "<StackPanel>" +
                "<StackPanel.Resources>" +
                "<local:TextVisibleConverter x:Key=\"TextVisible\"/>" +
                "</StackPanel.Resources>" +
                "<TextBlock Text=\"{Binding Title}\"/>" +
                "<TextBlock Text=\"{Binding DetectedAt}\"/>" +
                "<TextBlock Text=\"{Binding Card}\"/>" +
                "<TextBlock Text=\"{Binding Description}\" Visibility=\"{Binding Description, Converter={StaticResource TextVisible}}\"/>" +
                "<ItemsControl ItemsSource=\"{Binding Fields}\">" +
                "<ItemsControl.ItemTemplate>" +
                "<DataTemplate>" +
                "<StackPanel>" +
                "<TextBlock Text=\"{Binding Label}\"/>" +
                "<TextBlock Text=\"{Binding Before}\"/>" +
                "<TextBlock Text=\"{Binding After}\"/>" +
                "</StackPanel>" +
                "</DataTemplate>" +
                "</ItemsControl.ItemTemplate>" +
                "</ItemsControl>" +
                "<TextBlock Text=\"{Binding ComparisonNotice}\" Visibility=\"{Binding ComparisonNotice, Converter={StaticResource TextVisible}}\"/>" +
                "</StackPanel>");
        }

        // Document: title, date and a link button carrying the address, enabled only when there is one.
        internal static DataTemplate CreateDocumentRowTemplate()
        {
            // The address sits in Tag, not NavigateUri, so the button does not navigate by itself.
            return LoadTemplate(
                "<StackPanel>" +
                "<StackPanel.Resources>" +
                "<local:HasTextConverter x:Key=\"HasText\"/>" +
                "</StackPanel.Resources>" +
                "<TextBlock Text=\"{Binding Title}\"/>" +
                "<TextBlock Text=\"{Binding Date}\"/>" +
                "<HyperlinkButton Content=\"Открыть\" Tag=\"{Binding Url}\" IsEnabled=\"{Binding Url, Converter={StaticResource HasText}}\"/>" +
                "</StackPanel>");
        }
    }

    public sealed class TextVisibleConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, string language)
        {
            // Non-string values become null through the as cast, so they are treated like missing
            // text.
            return MainPage.TextVisible(value as string);
        }

        public object ConvertBack(object value, Type targetType, object parameter, string language)
        {
            // The templates use one-way bindings only, so converting back is never requested.
            throw new NotSupportedException();
        }
    }

    public sealed class HasTextConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, string language)
        {
            // As above, any non-string value reaches the helper as null.
            return MainPage.HasText(value as string);
        }

        public object ConvertBack(object value, Type targetType, object parameter, string language)
        {
            throw new NotSupportedException();
        }
    }
}
