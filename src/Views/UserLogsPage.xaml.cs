/*
 * Loads audit log entries for a date range, either owner-wide or for one chosen account, and shows
 * them 15 to a page with an in-memory, case-insensitive text search. The database is read only by
 * LoadLogsAsync, which runs when the page loads and on Apply, on a background thread. Its result
 * replaces allLogs. ApplySearch derives filteredLogs from allLogs and returns to page 1.
 * UpdatePagedLogs then slices that list into the grid's collection and rebuilds the pager
 * controls. Search typing and page buttons never query the database again.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using OBRENEX.Database;
using OBRENEX.Models;
using OBRENEX.Services;

namespace OBRENEX.Views
{
    /// <summary>
    /// The owner's audit log for a date range, or one account's entries, searched and paged in
    /// memory.
    /// </summary>
    public partial class UserLogsPage : Page
    {
        private readonly AuditLogService auditLogService;
        private readonly UserService userService;
        /// <summary>
        /// Whole result of the last successful load. It is replaced on each load and only read
        /// afterwards.
        /// </summary>
        private List<AuditLog> allLogs = new List<AuditLog>();
        /// <summary>
        /// The entries of allLogs that match the search, in the same order. Paging always slices
        /// this list.
        /// </summary>
        private List<AuditLog> filteredLogs = new List<AuditLog>();
        /// <summary>
        /// Bound to the grid once, in the constructor. It is cleared and refilled, never replaced,
        /// so the binding keeps working.
        /// </summary>
        private readonly ObservableCollection<AuditLog> pagedLogs;
        /// <summary>
        /// One-based page number, pulled back to totalPages by UpdatePagedLogs.
        /// </summary>
        private int currentPage = 1;
        private const int PageSize = 15;
        /// <summary>
        /// Never below 1, so page 1 exists even when nothing matches.
        /// </summary>
        private int totalPages = 1;

        public UserLogsPage()
        {
            InitializeComponent();

            auditLogService = new AuditLogService();
            userService = new UserService();

            pagedLogs = new ObservableCollection<AuditLog>();
            UserLogsGrid.ItemsSource = pagedLogs;

            FromDatePicker.SelectedDate = DateTime.Today.AddDays(-30);
            ToDatePicker.SelectedDate = DateTime.Today;

            // Only accounts of the Users table are offered: employee entries are logged without a
            // UserId, so they are found under "All users".
            var userChoices = new List<User> { new User { Id = 0, Username = "All users" } };
            try
            {
                // If loading fails, the list keeps only "All users" and the page still opens.
                userChoices.AddRange(userService.GetUsersByUserUuid(CurrentUser.Instance?.user_uuid));
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error loading users: {ex.Message}");
            }
            UserFilterComboBox.ItemsSource = userChoices;
            // Index 0 is the Id 0 entry, which LoadLogsAsync reads as the owner-wide query.
            UserFilterComboBox.SelectedIndex = 0;

            // Loading waits for Loaded, after the pickers and the user list above are set. Errors
            // are caught inside LoadLogsAsync.
            Loaded += async (s, e) => await LoadLogsAsync();
        }

        private async void ApplyFilters_Click(object sender, RoutedEventArgs e)
        {
            await LoadLogsAsync();
        }

        private async Task LoadLogsAsync()
        {
            // The loading indicator's scope ends when the block exits, on error too.
            using (LoadingService.BeginScope("Loading User Logs..."))
            {
                try
                {
                    var fromDate = (FromDatePicker.SelectedDate ?? DateTime.Today.AddDays(-30)).Date;
                    // The whole end day is included.
                    var toDate = (ToDatePicker.SelectedDate ?? DateTime.Today).Date.AddDays(1).AddSeconds(-1);
                    // No selection, or "All users", gives 0.
                    int userId = (UserFilterComboBox.SelectedItem as User)?.Id ?? 0;

                    // Task.Run keeps the query off the UI thread. The await resumes on the UI
                    // thread, so ApplySearch can update controls.
                    allLogs = await Task.Run(() => userId > 0
                        ? auditLogService.GetUserAuditLogs(userId, fromDate, toDate)
                        : auditLogService.GetOwnerAuditLogs(fromDate, toDate));

                    // If the query throws, allLogs and the grid keep their earlier contents.
                    ApplySearch();
                }
                catch (Exception ex)
                {
                    MessageBox.Show(
                        "Error loading user logs: " + ex.Message,
                        "Error",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                }
            }
        }

        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            ApplySearch();
        }

        private void ApplySearch()
        {
            string search = SearchBox.Text ?? string.Empty;
            // An entry matches if any of the four fields contains the text in any case. A null
            // field gives a null comparison, which is not >= 0, so it simply doesn't match.
            filteredLogs = allLogs.Where(log => string.IsNullOrEmpty(search)
                || new[] { log.UserName, log.Action, log.EntityType, log.Details }
                    .Any(text => text?.IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0)).ToList();

            // The earlier page number may not exist in the new list.
            currentPage = 1;
            UpdatePagedLogs();
        }

        private void UpdatePagedLogs()
        {
            // Example: 31 entries give ceil(31/15) = 3 pages, and 0 entries give 1.
            totalPages = Math.Max(1, (int)Math.Ceiling((double)filteredLogs.Count / PageSize));
            if (currentPage > totalPages) currentPage = totalPages;

            // Example: page 3 of 31 entries skips 30 and takes 1, so the count text shows "Showing
            // 31 to 31 of 31".
            var skip = (currentPage - 1) * PageSize;
            var pageItems = filteredLogs.Skip(skip).Take(PageSize).ToList();

            pagedLogs.Clear();
            foreach (var log in pageItems)
            {
                pagedLogs.Add(log);
            }

            UserLogsCountText.Text = filteredLogs.Count == 0 ? "Showing 0 of 0" : $"Showing {skip + 1} to {skip + pageItems.Count} of {filteredLogs.Count}";
            UserLogsPrevPageBtn.IsEnabled = currentPage > 1;
            UserLogsNextPageBtn.IsEnabled = currentPage < totalPages;
            UserLogsPageNumbersControl.ItemsSource = GetPaginationItems(totalPages, currentPage);
        }

        /// <summary>
        /// As on the other history pages: up to 5 pages are all listed; beyond that the first and
        /// last always show, with ellipses around the current page (0 below stands for "...").
        /// </summary>
        private List<PaginationItem> GetPaginationItems(int totalPagesCount, int currentPageNumber)
        {
            // Examples with 10 pages: current 2 gives 1 2 3 4 … 10, current 9 gives 1 … 7 8 9 10,
            // and current 5 gives 1 … 4 5 6 … 10.
            int[] pages;
            if (totalPagesCount <= 5)
                pages = Enumerable.Range(1, totalPagesCount).ToArray();
            else if (currentPageNumber <= 3)
                pages = new[] { 1, 2, 3, 4, 0, totalPagesCount };
            else if (currentPageNumber >= totalPagesCount - 2)
                pages = new[] { 1, 0, totalPagesCount - 3, totalPagesCount - 2, totalPagesCount - 1, totalPagesCount };
            else
                pages = new[] { 1, 0, currentPageNumber - 1, currentPageNumber, currentPageNumber + 1, 0, totalPagesCount };

            return pages.Select(p => p == 0
                ? new PaginationItem { DisplayText = "...", IsEllipsis = true }
                : new PaginationItem { DisplayText = p.ToString(), PageNumber = p, IsActive = p == currentPageNumber }).ToList();
        }

        private void UserLogsPrevPage_Click(object sender, RoutedEventArgs e)
        {
            if (currentPage <= 1) return;
            currentPage--;
            UpdatePagedLogs();
        }

        private void UserLogsNextPage_Click(object sender, RoutedEventArgs e)
        {
            if (currentPage >= totalPages) return;
            currentPage++;
            UpdatePagedLogs();
        }

        private void UserLogsPageNumber_Click(object sender, RoutedEventArgs e)
        {
            // A sender whose Tag is not a boxed int is ignored. A number above totalPages is
            // pulled back by UpdatePagedLogs.
            if (sender is Button btn && btn.Tag is int pageNumber)
            {
                currentPage = pageNumber;
                UpdatePagedLogs();
            }
        }
    }
}
