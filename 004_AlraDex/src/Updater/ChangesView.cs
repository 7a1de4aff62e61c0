/*
 * Builds the scrollable "what's new" list of release items for the confirmation dialog and the
 * toast card, and sets the card's height cap. Build stacks bullet items, with version headers when
 * there are several releases, inside a themed ScrollViewer. It returns null when there is nothing
 * to show. PlaceInToast hosts an uncapped list and lets SetExpanded cap the card. SetExpanded
 * stores the expanded flag in the list's Tag, where IsExpanded and UpdateToggle read it.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace AlraDex.Updater
{
	/// <summary>
	///     Список «Что обновилось» в уведомлении и в окне запроса.
	/// </summary>
	internal static class ChangesView
	{
		public const double MinCardHeight = 186.0;

		public const double DefaultCardHeight = 280.0;

		public const double ScreenShare = 0.4;

		public const double CardMargin = 12.0;

		public const double DialogMaxHeight = 320.0;

		/// <summary>
		/// 40% of the work area, at most 280, floored, and never below 186. For example, 1040 gives
		/// 416 and then 280; 600 gives 240; 400 gives 160, which is raised to 186.
		/// </summary>
		public static double CollapsedHeight(double workAreaHeight)
		{
			double value = Math.Min(280.0, workAreaHeight * 0.4);
			return Math.Max(186.0, Math.Floor(value));
		}

		/// <summary>
		/// Work area minus 32, floored, and never less than the collapsed height. For example, 1040
		/// gives 1008.
		/// </summary>
		public static double ExpandedHeight(double workAreaHeight)
		{
			double value = workAreaHeight - 8.0 - 24.0;
			return Math.Max(CollapsedHeight(workAreaHeight), Math.Floor(value));
		}

		public static ScrollViewer Build(IList<ReleaseChanges> releases, double maxHeight)
		{
			if (WhatsNew.Count(releases) == 0)
			{
				return null;
			}
			StackPanel stackPanel = new StackPanel();
			// A version header appears only when there are several releases; the first header has
			// no top margin.
			bool flag = releases.Count > 1;
			foreach (ReleaseChanges release in releases)
			{
				if (flag)
				{
					TextBlock textBlock = new TextBlock
					{
						Text = "Версия " + release.Version,
						FontWeight = FontWeights.SemiBold,
						Margin = new Thickness(0.0, (double)((stackPanel.Children.Count == 0) ? 0 : 8), 0.0, 2.0)
					};
					textBlock.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
					stackPanel.Children.Add(textBlock);
				}
				foreach (string item in release.Items)
				{
					stackPanel.Children.Add(Item(item));
				}
			}
			// CanContentScroll makes the StackPanel scroll one child at a time instead of by
			// pixels; Focusable false keeps the list out of the Tab order.
			ScrollViewer scrollViewer = new ScrollViewer
			{
				Content = stackPanel,
				MaxHeight = maxHeight,
				VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
				HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
				Focusable = false,
				PanningMode = PanningMode.VerticalOnly,
				Padding = new Thickness(0.0, 0.0, 4.0, 0.0),
				CanContentScroll = true
			};
			scrollViewer.SetResourceReference(FrameworkElement.StyleProperty, "ThinScrollViewer");
			return scrollViewer;
		}

		public static ScrollViewer PlaceInToast(FrameworkElement card, ContentControl host, TextBlock toggle, IList<ReleaseChanges> releases, double workAreaHeight, bool expanded)
		{
			// The list itself has no height cap. The card's MaxHeight limits it instead, and
			// Height is reset to NaN so that cap takes effect.
			ScrollViewer scrollViewer = Build(releases, double.PositiveInfinity);
			host.Content = scrollViewer;
			host.Visibility = ((scrollViewer != null) ? Visibility.Visible : Visibility.Collapsed);
			card.Height = double.NaN;
			if (scrollViewer != null)
			{
				// Re-checks the toggle whenever the extent or viewport changes after layout.
				scrollViewer.ScrollChanged += delegate
				{
					UpdateToggle(scrollViewer, toggle);
				};
			}
			SetExpanded(card, scrollViewer, toggle, workAreaHeight, expanded);
			return scrollViewer;
		}

		public static void SetExpanded(FrameworkElement card, ScrollViewer list, TextBlock toggle, double workAreaHeight, bool expanded)
		{
			// With no list, the card gets no cap.
			card.MaxHeight = ((list == null) ? double.PositiveInfinity : (expanded ? ExpandedHeight(workAreaHeight) : CollapsedHeight(workAreaHeight)));
			if (list != null)
			{
				list.Tag = expanded;
			}
			toggle.Text = (expanded ? "Свернуть" : "Развернуть");
			UpdateToggle(list, toggle);
		}

		public static void UpdateToggle(ScrollViewer list, TextBlock toggle)
		{
			// The toggle is shown while expanded, so the user can collapse the card, or when the
			// content is taller than the viewport.
			bool value = list != null && (IsExpanded(list) || list.ExtentHeight > list.ViewportHeight);
			toggle.Visibility = ((!value) ? Visibility.Collapsed : Visibility.Visible);
		}

		public static bool IsExpanded(ScrollViewer list)
		{
			object tag;
			return list != null && (tag = list.Tag) is bool && (bool)tag;
		}

		/// <summary>
		/// WhatsNew.Split separates the item into title and body. A non-empty title is shown in
		/// semibold with a trailing colon before the body, and an accent-colored bullet sits in the
		/// left column.
		/// </summary>
		private static UIElement Item(string item)
		{
			string title;
			string body;
			WhatsNew.Split(item, out title, out body);
			Grid grid = new Grid
			{
				Margin = new Thickness(0.0, 2.0, 0.0, 2.0)
			};
			grid.ColumnDefinitions.Add(new ColumnDefinition
			{
				Width = GridLength.Auto
			});
			grid.ColumnDefinitions.Add(new ColumnDefinition
			{
				Width = new GridLength(1.0, GridUnitType.Star)
			});
			TextBlock textBlock = new TextBlock
			{
				Text = "•",
				Margin = new Thickness(0.0, 0.0, 7.0, 0.0)
			};
			textBlock.SetResourceReference(TextBlock.ForegroundProperty, "AccentBrush");
			grid.Children.Add(textBlock);
			TextBlock textBlock2 = new TextBlock
			{
				TextWrapping = TextWrapping.Wrap,
				LineHeight = 17.0
			};
			textBlock2.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
			if (title.Length > 0)
			{
				Run run = new Run(title + ": ")
				{
					FontWeight = FontWeights.SemiBold
				};
				run.SetResourceReference(TextElement.ForegroundProperty, "TextBrush");
				textBlock2.Inlines.Add(run);
			}
			textBlock2.Inlines.Add(new Run(body));
			Grid.SetColumn(textBlock2, 1);
			grid.Children.Add(textBlock2);
			return grid;
		}
	}
}
