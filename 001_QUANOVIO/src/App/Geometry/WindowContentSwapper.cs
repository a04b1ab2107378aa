/*
 * Lifts a window's root element out so it can be shown elsewhere, carrying the window's resources,
 * text foreground, font and, for panels, background along, since it no longer inherits them once
 * detached. ExtractContent and ReattachContent work as a pair: reattaching undoes the resource
 * sharing that extracting set up and unhooks the element from whatever parent holds it now.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
namespace App.Geometry {
	internal static class WindowContentSwapper {
		/// <summary>Content'i sayfaya ciplak tasi; TextElement ozellikleri pencereden kopyalanir</summary>
		internal static FrameworkElement ExtractContent(Window window) {
			var content = window.Content as FrameworkElement;
			if (content == null) return null;
			window.Content = null;
			// With no resources of its own, the content shares the window's dictionary outright;
			// otherwise that dictionary is merged in, so the content's own keys still win on
			// lookup.
			if (content.Resources.Count == 0 && content.Resources.MergedDictionaries.Count == 0) content.Resources = window.Resources;
			else content.Resources.MergedDictionaries.Add(window.Resources);
			content.SetResourceReference(TextElement.ForegroundProperty, Resources.Strings.pg());
			TextElement.SetFontFamily(content, window.FontFamily); TextElement.SetFontSize(content, window.FontSize);
			var root = content as Panel;
			// Only a Panel root gets a background, taken from the resource key that
			// Resources.Strings.DZ() returns.
			if (root != null) root.SetResourceReference(Panel.BackgroundProperty, Resources.Strings.DZ());
			return content;
		}
		internal static void ReattachContent(Window window, FrameworkElement content) {
			if (window == null || content == null) return;
			// A WPF element can have only one logical parent, so it must be detached from its
			// current host before it can become the window's content again.
			var oldParent = content.Parent;
			var host = oldParent as ContentControl; if (host != null) host.Content = null;
			else {
				var decorator = oldParent as Decorator; if (decorator != null) decorator.Child = null;
				else { var panel = oldParent as Panel; if (panel != null) panel.Children.Remove(content); }
			}
			// A reference check tells which of the two extraction cases applied, so the matching
			// undo step is used.
			if (content.Resources == window.Resources) content.Resources = new ResourceDictionary();
			else content.Resources.MergedDictionaries.Remove(window.Resources);
			window.Content = content;
		}
	}
}
