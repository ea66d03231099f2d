/*
 * Holds the main window's fixed lookup tables: page and tab ids paired with display labels, named
 * shift presets with minute values, and summary column captions. It also has a helper that
 * positions elements in a Grid and a record type for entries needing review.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace FenvaRen.App
{
    /// <summary>Main Attendance window.</summary>
    internal sealed partial class MainWindow : Window
    {
        private static readonly (string Id, string Label)[] Pages =
        {
            ("week", "جدول الأسبوع"), ("plan", "الورديات"), ("review", "تحتاج مراجعة"),
            ("month", "ملخص الشهر"), ("settings", "الإعدادات"),
        };

        private static readonly (string Name, int Minutes)[] Presets =
        {
            ("صباحي", 720), ("مسائي", 840), ("عصري", 900), ("ليلي", 1080),
        };

        private static readonly (string Id, string Label)[] Tabs =
        {
            ("staff", "الموظفون"), ("hours", "ساعات العمل"),
            ("guard", "الحماية من التلاعب"), ("device", "الجهاز والنسخ"),
        };

        private static readonly string[] TotalNames =
        {
            "مجموع الساعات", "المطلوب", "الفرق", "أيام الحضور", "أيام الغياب",
        };

        private static readonly string[] Dashes = { "—", "-", "" };

        /// <summary>
        /// Sets the row, column and column-span attached properties, then adds the item to the
        /// grid's children. Span defaults to 1, so the item covers only its own column.
        /// </summary>
        internal static void Place(Grid grid, UIElement item, int row, int column, int span = 1)
        {
            Grid.SetRow(item, row);
            Grid.SetColumn(item, column);
            Grid.SetColumnSpan(item, span);
            grid.Children.Add(item);
        }

        private sealed class ReviewItem
        {
            /// <summary>
            /// Nullable, so a review entry can exist without an attached day row.
            /// </summary>
            public DayRow? Row;
            public string IssueId;
            public string Kind;
            public string Tone;
            public string Name;
            public string Text;
            public string Again;
            public DateTime Day;
        }
    }
}
