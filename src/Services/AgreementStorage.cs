/*
 * Keeps a per-user list of agreements in memory, mirrors it to a JSON file under local application
 * data, and replaces it from a paged server endpoint on request. A single lazily created instance
 * loads the file when first used and starts two timers: one recounts the status totals every 30
 * seconds, the other runs automatic mark-missed and delete passes, first after one minute and then
 * every five. Most list changes are followed by UpdateCounts and then SaveAgreements, so the bound
 * count properties and the file stay in step. Fetches and timer callbacks move list changes onto
 * the UI dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using TalkExplorer.Models;

namespace TalkExplorer.Services
{
    public class AgreementStorage : INotifyPropertyChanged, IDisposable
    {
        /// <summary>
        /// Lazy defers construction until Shared is first read, and by default builds the instance
        /// only once even if several threads read it together; that first read is what loads the
        /// file and starts both timers.
        /// </summary>
        private static readonly Lazy<AgreementStorage> _instance = new(() => new AgreementStorage());
        public static AgreementStorage Shared => _instance.Value;

        private readonly string _appFolder;
        private string? _currentUserId;
        private System.Timers.Timer? _missedCheckTimer;
        private System.Timers.Timer? _autoActionsTimer;
        private HashSet<string> _justMarkedIds = new();
        /// <summary>
        /// Set when a fetch attempt starts, not when it succeeds, so a failed fetch still opens a
        /// 60 second window in which unforced fetches are skipped.
        /// </summary>
        private DateTime? _lastFetchTime;
        private bool _isLoading;
        private const double FetchThrottleSeconds = 60;

        private ObservableCollection<Agreement> _agreements = new();
        public ObservableCollection<Agreement> Agreements { get => _agreements; private set { _agreements = value; OnPropertyChanged(); } }

        private int _pendingCount;
        private int _doneCount;
        private int _rejectedCount;
        private int _missedCount;

        public int PendingCount { get => _pendingCount; private set { _pendingCount = value; OnPropertyChanged(); } }
        public int DoneCount { get => _doneCount; private set { _doneCount = value; OnPropertyChanged(); } }
        public int RejectedCount { get => _rejectedCount; private set { _rejectedCount = value; OnPropertyChanged(); } }
        public int MissedCount { get => _missedCount; private set { _missedCount = value; OnPropertyChanged(); } }
        /// <summary>
        /// Has no backing field; UpdateCounts raises its change notification by hand because
        /// nothing else would.
        /// </summary>
        public int TotalCount => _agreements.Count;

        private AgreementMetadata? _serverMetadata;
        public AgreementMetadata? ServerMetadata { get => _serverMetadata; private set { _serverMetadata = value; OnPropertyChanged(); } }

        public bool IsLoading { get => _isLoading; private set { _isLoading = value; OnPropertyChanged(); } }

        /// <summary>
        /// One client is shared by every fetch; a request slower than 30 seconds throws, and the
        /// catch in FetchFromServerAsync leaves the list unchanged.
        /// </summary>
        private static readonly HttpClient _httpClient = new() { Timeout = TimeSpan.FromSeconds(30) };
        /// <summary>
        /// Used both for server responses and the local file: property names are read
        /// case-insensitively, written in camelCase, and the file is indented.
        /// </summary>
        private static readonly JsonSerializerOptions _jsonOptions = new()
        {
            PropertyNameCaseInsensitive = true,
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            WriteIndented = true
        };

        /// <summary>
        /// No user is set yet, so this first load reads the shared agreements.json.
        /// </summary>
        private AgreementStorage()
        {
            _appFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TalkExplorer");
            Directory.CreateDirectory(_appFolder);
            LoadAgreements();
            StartMissedCheckTimer();
            StartAutoActionsTimer();
        }

        /// <summary>
        /// For user id "42" the file is agreements_42.json; a null or empty id falls back to
        /// agreements.json.
        /// </summary>
        private string StoragePath => string.IsNullOrEmpty(_currentUserId)
            ? Path.Combine(_appFolder, "agreements.json")
            : Path.Combine(_appFolder, $"agreements_{_currentUserId}.json");

        /// <summary>
        /// The list is cleared before the switch so the previous user's items never appear under
        /// the new user; it is not saved, so the previous user's file is left intact, and if the
        /// new user has no file the list stays empty.
        /// </summary>
        public void SetCurrentUser(string userId)
        {
            if (_currentUserId == userId) return;
            _agreements.Clear();
            UpdateCounts();
            _currentUserId = userId;
            LoadAgreements();
        }

        /// <summary>
        /// Only memory is cleared; the file remains, and later saves go to agreements.json because
        /// the id is now null.
        /// </summary>
        public void ClearCurrentUser()
        {
            _agreements.Clear();
            UpdateCounts();
            _currentUserId = null;
        }

        /// <summary>
        /// Items are matched by Id; a match is replaced at its own index so its position is kept,
        /// and a new item goes to the front.
        /// </summary>
        public void AddOrUpdate(Agreement agreement)
        {
            var existing = _agreements.FirstOrDefault(a => a.Id == agreement.Id);
            if (existing != null)
            {
                int index = _agreements.IndexOf(existing);
                _agreements[index] = agreement;
            }
            else
            {
                _agreements.Insert(0, agreement);
            }
            UpdateCounts();
            SaveAgreements();
        }

        public void Add(Agreement agreement) => AddOrUpdate(agreement);

        /// <summary>
        /// An unknown id changes nothing and skips the save.
        /// </summary>
        public void Remove(string id)
        {
            var existing = _agreements.FirstOrDefault(a => a.Id == id);
            if (existing != null)
            {
                _agreements.Remove(existing);
                UpdateCounts();
                SaveAgreements();
            }
        }

        public Agreement? FindById(string id) => _agreements.FirstOrDefault(a => a.Id == id);

        /// <summary>
        /// Returns a copy, so callers can iterate it while the collection changes.
        /// </summary>
        public IReadOnlyList<Agreement> GetAllAgreements() => _agreements.ToList();

        public async Task FetchFromServerAsync(string baseURL, string token, bool force = false)
        {
            // With the last fetch at 10:00:00, a call at 10:00:45 returns at once because 45 < 60;
            // passing force skips this check but not the IsLoading check.
            if (!force && _lastFetchTime != null && (DateTime.Now - _lastFetchTime.Value).TotalSeconds < FetchThrottleSeconds)
                return;
            if (IsLoading) return;
            IsLoading = true;
            _lastFetchTime = DateTime.Now;
            try
            {
                var url = baseURL.TrimEnd('/');
                var allAgreements = new List<Agreement>();
                int page = 1;
                const int limit = 50;
                bool hasMore = true;

                // Paging stops after at most 100 pages of 50, so at most 5000 agreements are read.
                while (hasMore && page <= 100)
                {
                    var requestUrl = $"{url}/agreements/current-list?page={page}&limit={limit}";
                    using var request = new HttpRequestMessage(HttpMethod.Get, requestUrl);
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                    request.Headers.Add("Origin", url);

                    using var response = await _httpClient.SendAsync(request);
                    // An expired token is handed to AuthService on the UI thread and the local
                    // list is left untouched; finally still clears IsLoading.
                    if (response.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        Application.Current?.Dispatcher.Invoke(() => AuthService.Shared.HandleUnauthorized(false));
                        return;
                    }
                    if (response.IsSuccessStatusCode)
                    {
                        var json = await response.Content.ReadAsStringAsync();
                        var wrapper = JsonSerializer.Deserialize<AgreementsListResponse>(json, _jsonOptions);
                        if (wrapper?.Data != null)
                        {
                            allAgreements.AddRange(wrapper.Data);
                            // Metadata is taken from the first page only.
                            if (page == 1 && wrapper.Metadata != null)
                            {
                                Application.Current?.Dispatcher.Invoke(() => ServerMetadata = wrapper.Metadata);
                            }
                            // A short page ends paging: 120 items arrive as 50, 50 and 20, and the
                            // loop stops after page 3; 100 items need a fourth, empty page to
                            // stop.
                            hasMore = wrapper.Data.Count >= limit;
                            page++;
                        }
                        else hasMore = false;
                    }
                    else
                    {
                        // Any other failed status stops paging but keeps the pages already
                        // gathered.
                        break;
                    }
                }

                // page > 1 means at least one page parsed, so an empty but successful first page
                // clears the local list, while a failed first request (page still 1, nothing
                // gathered) keeps it.
                if (allAgreements.Count > 0 || page > 1)
                {
                    // Without a running application nothing is replaced; otherwise the list is
                    // rebuilt newest first by CreatedDate and saved.
                    Application.Current?.Dispatcher.Invoke(() =>
                    {
                        _agreements.Clear();
                        foreach (var a in allAgreements.OrderByDescending(a => a.CreatedDate))
                            _agreements.Add(a);
                        UpdateCounts();
                        SaveAgreements();
                    });
                }
            }
            catch (Exception)
            {
                // ignore
            }
            finally { IsLoading = false; }
        }

        /// <summary>
        /// Recounting every 30 seconds lets a pending item whose due time passes move into
        /// MissedCount without any status change.
        /// </summary>
        private void StartMissedCheckTimer()
        {
            _missedCheckTimer = new System.Timers.Timer(30000);
            _missedCheckTimer.AutoReset = true;
            _missedCheckTimer.Elapsed += (_, _) => Application.Current?.Dispatcher.Invoke(UpdateCounts);
            _missedCheckTimer.Start();
        }

        /// <summary>
        /// AutoReset is off and the handler restarts the timer only after the pass returns, so
        /// passes never overlap; the first runs after 60 seconds, later ones 5 minutes apart.
        /// </summary>
        private void StartAutoActionsTimer()
        {
            _autoActionsTimer = new System.Timers.Timer(60000);
            _autoActionsTimer.AutoReset = false;
            _autoActionsTimer.Elapsed += (_, _) =>
            {
                // The pass reads and changes the list the UI thread owns, so it runs there.
                Application.Current?.Dispatcher.Invoke(RunAutoActions);
                _autoActionsTimer.Interval = 300000;
                _autoActionsTimer.Start();
            };
            _autoActionsTimer.Start();
        }

        /// <summary>
        /// Runs a pass on the caller's thread and leaves the timer's schedule as it is.
        /// </summary>
        public void RunAutoActionsNow() => RunAutoActions();

        /// <summary>
        /// Three steps run in order, each switched on by its own setting; any exception ends the
        /// pass silently, leaving what earlier steps did in place.
        /// </summary>
        private void RunAutoActions()
        {
            try
            {
                var settings = SettingsStorage.Shared;
                var now = DateTime.UtcNow;
                // Ids marked missed in this pass are kept out of the delete step below, so an item is
                // marked missed and deleted in separate passes, never in the same one.
                _justMarkedIds.Clear();

                if (settings.AutoMarkMissedEnabled)
                {
                    // With AutoMarkMissedMinutes at 15, an item due 10:00 is still pending at
                    // 10:15 and marked missed at 10:20, measured against UtcNow.
                    var threshold = TimeSpan.FromMinutes(settings.AutoMarkMissedMinutes);
                    var toMark = _agreements.Where(a =>
                        a.Status == AgreementStatus.Pending &&
                        a.DueDateTime.HasValue &&
                        (now - a.DueDateTime.Value) > threshold).ToList();
                    foreach (var a in toMark)
                    {
                        // The item is changed in place, so the collection raises no change; the
                        // UpdateCounts call below is what refreshes the totals.
                        a.Status = AgreementStatus.Missed;
                        _justMarkedIds.Add(a.Id);
                        // The server update is fire-and-forget; a failure is swallowed and the
                        // local status stays Missed regardless.
                        _ = Task.Run(async () =>
                        {
                            try { await AgreementAPIService.Shared.SyncStatusAsync(a.Id, AgreementStatus.Missed); }
                            catch (Exception) { }
                        });
                    }
                    if (toMark.Count > 0)
                    {
                        Application.Current?.Dispatcher.Invoke(() => { UpdateCounts(); SaveAgreements(); });
                    }
                }

                if (settings.AutoDeleteMissedEnabled)
                {
                    // With AutoDeleteMissedDays at 7, a rejected item due 8 days ago is removed; a
                    // pending item overdue by that long is only marked missed this pass and
                    // removed in the next one.
                    var threshold = TimeSpan.FromDays(settings.AutoDeleteMissedDays);
                    var toDelete = _agreements.Where(a =>
                        (a.Status == AgreementStatus.Rejected || a.Status == AgreementStatus.Missed) &&
                        !_justMarkedIds.Contains(a.Id) &&
                        a.DueDateTime.HasValue &&
                        (now - a.DueDateTime.Value) > threshold).ToList();
                    // The local removal below happens whatever the server calls return.
                    foreach (var a in toDelete)
                        _ = Task.Run(async () =>
                        {
                            try { await AgreementAPIService.Shared.DeleteAgreementAsync(a.Id); }
                            catch (Exception) { }
                        });
                    if (toDelete.Count > 0)
                    {
                        Application.Current?.Dispatcher.Invoke(() =>
                        {
                            foreach (var a in toDelete) _agreements.Remove(a);
                            UpdateCounts();
                            SaveAgreements();
                        });
                    }
                }

                if (settings.AutoDeleteDoneEnabled)
                {
                    var threshold = TimeSpan.FromDays(settings.AutoDeleteDoneDays);
                    // Done items age from UpdatedDate rather than the due date, and one without
                    // UpdatedDate is never removed by this step.
                    var toDelete = _agreements.Where(a =>
                        a.Status == AgreementStatus.Done &&
                        a.UpdatedDate.HasValue &&
                        (now - a.UpdatedDate.Value) > threshold).ToList();
                    foreach (var a in toDelete)
                        _ = Task.Run(async () =>
                        {
                            try { await AgreementAPIService.Shared.DeleteAgreementAsync(a.Id); }
                            catch (Exception) { }
                        });
                    if (toDelete.Count > 0)
                    {
                        Application.Current?.Dispatcher.Invoke(() =>
                        {
                            foreach (var a in toDelete) _agreements.Remove(a);
                            UpdateCounts();
                            SaveAgreements();
                        });
                    }
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Totals are rebuilt from scratch on each call, so they cannot drift from the list.
        /// </summary>
        private void UpdateCounts()
        {
            var now = DateTime.UtcNow;
            int pending = 0, done = 0, rejected = 0, missed = 0;

            foreach (var a in _agreements)
            {
                switch (a.Status)
                {
                    case AgreementStatus.Pending:
                        // A pending item already past due counts as missed although its status is
                        // still Pending: three pending items, one due yesterday, give PendingCount
                        // 2 and add 1 to MissedCount.
                        if (a.DueDateTime.HasValue && a.DueDateTime.Value < now)
                            missed++;
                        else
                            pending++;
                        break;
                    case AgreementStatus.Done: done++; break;
                    case AgreementStatus.Rejected: rejected++; break;
                    case AgreementStatus.Missed: missed++; break;
                }
            }

            PendingCount = pending;
            DoneCount = done;
            RejectedCount = rejected;
            MissedCount = missed;
            OnPropertyChanged(nameof(TotalCount));
        }

        /// <summary>
        /// A missing file, unreadable JSON or a null result leaves the current list as it is;
        /// otherwise the file's order is kept.
        /// </summary>
        private void LoadAgreements()
        {
            var path = StoragePath;
            if (!File.Exists(path)) return;
            try
            {
                var json = File.ReadAllText(path);
                var loaded = JsonSerializer.Deserialize<List<Agreement>>(json, _jsonOptions);
                if (loaded != null)
                {
                    _agreements.Clear();
                    foreach (var a in loaded) _agreements.Add(a);
                    UpdateCounts();
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// The snapshot is written to a .tmp file and then moved over the real one, so the real
        /// file is replaced whole rather than left half-written; any failure is swallowed and only
        /// memory holds the change.
        /// </summary>
        private void SaveAgreements()
        {
            try
            {
                var json = JsonSerializer.Serialize(_agreements.ToList(), _jsonOptions);
                var dest = StoragePath;
                var tmp = dest + ".tmp";
                File.WriteAllText(tmp, json);
                File.Move(tmp, dest, overwrite: true);
            }
            catch (Exception) { }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// CallerMemberName fills in the name of the property whose setter calls this.
        /// </summary>
        private void OnPropertyChanged([CallerMemberName] string? name = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        /// <summary>
        /// Stops both timers; Lazy keeps returning this same instance afterwards, so Shared still
        /// works but no more automatic passes or recounts run.
        /// </summary>
        public void Dispose()
        {
            _missedCheckTimer?.Stop();
            _missedCheckTimer?.Dispose();
            _autoActionsTimer?.Stop();
            _autoActionsTimer?.Dispose();
            GC.SuppressFinalize(this);
        }
    }
}
