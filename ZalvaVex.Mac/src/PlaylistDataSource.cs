/*
 * Backs a play-list table with two lists: AllPlays holds every play from SetSource, and Plays
 * holds the rows on screen after filtering and sorting. Column filters are kept in FilterCriteria
 * by column title. UpdatePlaylistCriteria rebuilds Plays from AllPlays, runs Sort for each of the
 * table's sort descriptors, reloads the table and restores or resets the selection. The table
 * reference is taken on the first GetRowCount call, so SetFilter, ClearColumnFilter, SetSource and
 * the default branch of Sort depend on the table having asked for its row count first. The
 * media-id helpers step through views in the current Plays order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AppKit;
using ZalvaVex.Core.Enumerators;
using ZalvaVex.Core.Models;
using ZalvaVex.Mac.Events;
using ZalvaVex.Mac.Models;
using Foundation;
using NLog;

namespace ZalvaVex.Mac
{

	public class PlaylistDataSource : NSTableViewDataSource
	{

		#region Variables

		/// <summary>
		/// Rows as the table shows them; row index N is Plays[N]. It is replaced, not edited in
		/// place, by sorting and filtering, and after SetSource or an unfiltered update it is the
		/// same list instance as AllPlays.
		/// </summary>
		public List<PlayMac> Plays = new List<PlayMac>();
		/// <summary>
		/// Full set of plays; every filter pass starts again from this list, so clearing a filter
		/// brings back the hidden rows.
		/// </summary>
		public List<PlayMac> AllPlays = new List<PlayMac>();
		/// <summary>
		/// Keyed by column title. If the first entry of a list is "(Empty)" or "(Not Empty)", that
		/// entry sets the match mode for the whole list; otherwise the entries are the accepted
		/// string values.
		/// </summary>
		public Dictionary<string, List<FilterColumnData>> FilterCriteria = new Dictionary<string, List<FilterColumnData>>();

		/// <summary>
		/// Filled on the first GetRowCount call and never replaced after that.
		/// </summary>
		private NSTableView TableView;

		public bool IsDataFiltered { get; private set; }
		public bool IsDataSorted { get; private set; }

		private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

		#endregion

		#region Overrides

		/// <summary>
		/// Sort the data on user click on header
		/// </summary>
		/// <param name="tableView"></param>
		/// <param name="oldDescriptors"></param>
		public override void SortDescriptorsChanged(NSTableView tableView, NSSortDescriptor[] oldDescriptors)
		{

			try
			{
				// Store the current selected play
				PlayMac currentSelectedPlay = null;
				// SelectedRow is -1 when nothing is selected. The play object is kept rather than
				// its index, because the index changes once the rows are reordered.
				if (tableView.SelectedRow != -1)
				{
					currentSelectedPlay = Plays[(int)tableView.SelectedRow];
				}

				// Only one sort column is kept. When a click adds a second descriptor, the
				// previous one (oldDescriptors[0]) is dropped and its column is narrowed again.
				if (tableView.SortDescriptors.Length > 1)
				{
					if (oldDescriptors.Length > 0)
					{
						var sortDesc = tableView.SortDescriptors.ToList();
						sortDesc.Remove(oldDescriptors[0]);

						// Descriptor keys are matched to column titles. The 30-point reduction
						// undoes the widening that Sort applies the first time a column is sorted.
						var column = tableView.TableColumns().FirstOrDefault(x => x.Title == oldDescriptors[0].Key) as MacTempoColumn;
						if (column != null && column.IsSorted)
						{
							column.Width -= 30;
							column.IsSorted = false;
						}

						tableView.SortDescriptors = sortDesc.ToArray();
					}
				}

				if (tableView.SortDescriptors.Length > 0)
				{
					// Each Sort call reorders the whole list. LINQ ordering is stable, so the last
					// descriptor sets the order and earlier ones matter only for rows that tie
					// completely.
					for (var i = 0; i < tableView.SortDescriptors.Length; i++)
					{
						Sort(tableView.SortDescriptors[i].Key, tableView.SortDescriptors[i].Ascending);
					}
					tableView.ReloadData();
					IsDataSorted = true;
				}
				else
				{
					IsDataSorted = false;
				}

				// With no earlier selection, the first row is selected. Otherwise the same play is
				// selected again at its new position.
				if (currentSelectedPlay == null)
				{
					tableView.SelectRow(0, false);
				}
				else
				{
					var index = Plays.IndexOf(currentSelectedPlay);
					tableView.SelectRow(index, false);
				}
			}
			catch (Exception ex)
			{
				// Errors from Sort end here. They are logged and shown to the user, not rethrown.
				Logger.Error(ex);
				ViewController.ShowAlertBox(NSAlertStyle.Warning, "Error sorting the data\n\nError: " + ex.Message, "Error", AlertButtons.OK);
			}
		}

		/// <summary>
		/// Sort the data by selected header and direction
		/// </summary>
		/// <param name="columnName"></param>
		/// <param name="ascending"></param>
		public void Sort(string columnName, bool ascending)
		{
			// Sort by the column
			try
			{
				switch (columnName)
				{
					// Ordering by row number leaves Plays as it is.
					case "RowNumber":
						break;
					// Names sort directly, and the column width is not changed.
					case "Name":
						if (ascending)
						{
							Plays = Plays.OrderBy(x => x.PlayName)
										 .ToList();
						}
						else
						{
							Plays = Plays.OrderByDescending(x => x.PlayName)
										 .ToList();
						}
						break;
					default:
						// Get the column to get the type
						var column = this.TableView.TableColumns().FirstOrDefault(table => table.Title == columnName) as MacTempoColumn;
						if (column == null)
						{
							return;
						}
						var type = column.ColumnDataType;
						switch (type)
						{
							case (UnboundColumnType.Decimal):
								if (ascending)
								{
									Plays = Plays.OrderBy(x => !x.PlayData.ContainsKey(columnName) ||
														  x.PlayData[columnName] == null ||
														  String.IsNullOrEmpty(x.PlayData[columnName].ToString()))
										.ThenBy(x => !x.PlayData.ContainsKey(columnName) ||
											  x.PlayData[columnName] == null ||
											  String.IsNullOrEmpty(x.PlayData[columnName].ToString())
											  ? double.NaN
											  : Convert.ToDouble(x.PlayData[columnName]))
										.ThenBy(y => y.PlayName)
										.ToList();
								}
								else
								{
									// Only the value key is reversed. Example: 3, empty, 1 gives
									// 3, 1, empty, so empty values stay at the bottom.
									Plays = Plays.OrderBy(x => !x.PlayData.ContainsKey(columnName) ||
														  x.PlayData[columnName] == null ||
														  String.IsNullOrEmpty(x.PlayData[columnName].ToString()))
										.ThenByDescending(x => !x.PlayData.ContainsKey(columnName) ||
											  x.PlayData[columnName] == null ||
											  String.IsNullOrEmpty(x.PlayData[columnName].ToString())
											  ? double.NaN
											  : Convert.ToDouble(x.PlayData[columnName]))
										.ThenBy(y => y.PlayName)
										.ToList();
								}
								break;
							// Same scheme with whole numbers; int.MaxValue stands in for empty
							// values, which are already grouped last.
							case (UnboundColumnType.Integer):
								if (ascending)
								{
									Plays = Plays.OrderBy(x => !x.PlayData.ContainsKey(columnName) ||
														  x.PlayData[columnName] == null ||
														  String.IsNullOrEmpty(x.PlayData[columnName].ToString()))
										.ThenBy(x => !x.PlayData.ContainsKey(columnName) ||
											  x.PlayData[columnName] == null ||
											  String.IsNullOrEmpty(x.PlayData[columnName].ToString())
											  ? int.MaxValue
											  : Convert.ToInt32(x.PlayData[columnName]))
										.ThenBy(y => y.PlayName)
										.ToList();
								}
								else
								{
									Plays = Plays.OrderBy(x => !x.PlayData.ContainsKey(columnName) ||
														  x.PlayData[columnName] == null ||
														  String.IsNullOrEmpty(x.PlayData[columnName].ToString()))
										.ThenByDescending(x => !x.PlayData.ContainsKey(columnName) ||
											  x.PlayData[columnName] == null ||
											  String.IsNullOrEmpty(x.PlayData[columnName].ToString())
											  ? int.MaxValue
											  : Convert.ToInt32(x.PlayData[columnName]))
										.ThenBy(y => y.PlayName)
										.ToList();
								}
								break;
							// Every other column type compares the value's string form with the
							// default string comparer.
							default:
								if (ascending)
								{
									Plays = Plays.OrderBy(x => !x.PlayData.ContainsKey(columnName) ||
														  x.PlayData[columnName] == null ||
														  String.IsNullOrEmpty(x.PlayData[columnName].ToString()))
										.ThenBy(x => !x.PlayData.ContainsKey(columnName) ||
											  x.PlayData[columnName] == null ||
											  String.IsNullOrEmpty(x.PlayData[columnName].ToString())
											  ? String.Empty
											  : x.PlayData[columnName].ToString())
										.ThenBy(y => y.PlayName)
										.ToList();
								}
								else
								{
									Plays = Plays.OrderBy(x => !x.PlayData.ContainsKey(columnName) ||
														  x.PlayData[columnName] == null ||
														  String.IsNullOrEmpty(x.PlayData[columnName].ToString()))
										.ThenByDescending(x => !x.PlayData.ContainsKey(columnName) ||
											  x.PlayData[columnName] == null ||
											  String.IsNullOrEmpty(x.PlayData[columnName].ToString())
											  ? String.Empty
											  : x.PlayData[columnName].ToString())
										.ThenBy(y => y.PlayName)
										.ToList();
								}
								break;
						}
						// The column is widened once, when it first becomes sorted;
						// SortDescriptorsChanged narrows it again when the sort is dropped.
						if (!column.IsSorted)
						{
							column.Width += 30;
							column.IsSorted = true;
						}

						break;
				}
			}
			catch (Exception)
			{
				// Rethrows unchanged, so SortDescriptorsChanged can show an alert and
				// UpdatePlaylistCriteria can log the error.
				throw;
			}
		}

		/// <summary>
		/// Return the number of rows in the data source
		/// </summary>
		/// <param name="tableView"></param>
		/// <returns>int</returns>
		public override nint GetRowCount(NSTableView tableView)
		{
			// The first row-count request is the point where the data source learns its table.
			if (TableView == null)
			{
				TableView = tableView;
			}
			// Returns -1 only when Plays is null; an empty list gives 0 rows.
			return Plays != null ? Plays.Count : -1;
		}

		/// <summary>
		/// Get the row index of a play in the dataModel
		/// </summary>
		/// <param name="play"></param>
		/// <returns></returns>
		public int GetRowIndex(PlayMac play)
		{
			// Returns -1 when the play is not among the visible rows, for example because a filter
			// hides it.
			return Plays.IndexOf(play);
		}

		internal void RenamePlaysByStartPosition()
		{
			try
			{
				// Orders by the in-point of each play's first view, then numbers the plays from 1
				// with three digits. Example: the second play from "clip.mov" becomes "clip.002".
				// Only visible plays are renumbered, but they are the same objects held in
				// AllPlays. A play with no views throws, and the error is logged.
				Plays = Plays.OrderBy(x => x.Views[0].InPoint).ToList();
				for (var i = 0; i < Plays.Count; i++)
				{
					var play = Plays[i];
					play.PlayNumber = i + 1;
					play.PlayName = System.IO.Path.GetFileNameWithoutExtension(play.Views[0].Source) + "." + play.PlayNumber.ToString("000");
				}
			}
			catch (Exception ex)
			{
				Logger.Error(ex);
			}
		}

		public Guid GetMediaIdOfPreviousView(Guid currentMediaObjectId)
		{
			try
			{
				var currentPlay = GetPlayFromMediaId(currentMediaObjectId);
				if (currentPlay == null)
				{
					throw new Exception("Unable to find play using the media id");
				}

				// Finds the position of the current view within its play, so the walk can move
				// back from there.
				var viewIndex = currentPlay.Views.IndexOf(currentPlay.Views.FirstOrDefault(x => x.MediaId == currentMediaObjectId));

				// If there was a previous view in the play then return that
				if (viewIndex - 1 >= 0)
				{
					// The previous view inside the same play comes first.
					return currentPlay.Views[viewIndex - 1].MediaId;
				}

				// Otherwise we need to move onto the previous play
				var playIndex = Plays.IndexOf(currentPlay) - 1;
				if (playIndex >= 0)
				{
					// At the first view of a play, the walk moves to the last view of the
					// preceding visible play. Guid.Empty means the start of the list has been
					// reached or an error occurred.
					return Plays[playIndex].Views[Plays[playIndex].Views.Count - 1].MediaId;
				}
				return Guid.Empty;
			}
			catch (Exception ex)
			{
				Logger.Error(ex);
				return Guid.Empty;
			}
		}

		public Guid GetMediaIdOfNextView(Guid currentMediaObjectId)
		{
			try
			{
				var currentPlay = GetPlayFromMediaId(currentMediaObjectId);
				if (currentPlay == null)
				{
					throw new Exception("Unable to find play using the media id");
				}

				var viewIndex = currentPlay.Views.IndexOf(currentPlay.Views.FirstOrDefault(x => x.MediaId == currentMediaObjectId));

				// If there was a next view in the play then return that
				if (viewIndex + 1 < currentPlay.Views.Count)
				{
					// The next view inside the same play comes first.
					return currentPlay.Views[viewIndex + 1].MediaId;
				}

				// Otherwise we need to move onto the next play
				var playIndex = Plays.IndexOf(currentPlay) + 1;
				if (playIndex < Plays.Count)
				{
					// At the last view of a play, the walk moves to the first view of the
					// following visible play. Guid.Empty marks the end of the list.
					return Plays[playIndex].Views[0].MediaId;
				}
				return Guid.Empty;
			}
			catch (Exception ex)
			{
				Logger.Error(ex);
				return Guid.Empty;
			}
		}

		public PlayMac GetPlayFromMediaId(Guid mediaObjectId)
		{
			try
			{
				// Searches only the visible plays and returns the first play that contains a view
				// with the given media id, or null.
				return Plays.FirstOrDefault(play => play.Views.FirstOrDefault(view => view.MediaId == mediaObjectId) != null);
			}
			catch (Exception ex)
			{
				Logger.Error(ex);
				return null;
			}
		}

		public void SetFilter(string columnName, List<FilterColumnData> criteria)
		{
			try
			{
				// Remove the filter because the option was (All)
				if (criteria.Any())
				{
					// "(All)" as the first entry removes the column's filter. The list is
					// refiltered only if a filter existed, so selecting (All) on an unfiltered
					// column does nothing.
					if (criteria[0].Value == "(All)")
					{
						if (FilterCriteria.ContainsKey(columnName))
						{
							ClearColumnFilter(columnName);
							UpdatePlaylistCriteria();
						}
						return;
					}

					// We need to look in an existing criteria and if the column was already
					// filtered we need to remove it
					if (FilterCriteria.ContainsKey(columnName))
					{
						// Replacing the criteria of a column that is already filtered leaves its
						// header state as it is.
						FilterCriteria[columnName] = criteria;
					}
					else
					{
						FilterCriteria.Add(columnName, criteria);
						// A new filter marks the column as filtered and highlights its header.
						var column = this.TableView.TableColumns().FirstOrDefault(x => x.Title == columnName) as MacTempoColumn;
						if (column != null)
						{
							column.IsFiltered = true;
							column.HeaderCell.Highlighted = true;
						}
					}
				}
				else if (FilterCriteria.ContainsKey(columnName)) // Criteria not passed so remove the filter
				{
					// An empty criteria list also removes the column's filter.
					ClearColumnFilter(columnName);
				}

				UpdatePlaylistCriteria();
			}
			catch (Exception ex)
			{
				Logger.Error(ex);
			}
		}

		public void UpdatePlaylistCriteria()
		{
			try
			{
				// The selected play is found before Plays is replaced, because the old row index
				// only has meaning in the old list.
				var selectedRow = Convert.ToInt32(TableView.SelectedRow);
				var currentSelectedPlay = selectedRow >= 0 && selectedRow < Plays.Count ? Plays[selectedRow] : null;
				// Filtering restarts from the full list. Each column's filter then narrows the
				// result further, so a play must pass every column.
				Plays = AllPlays;
				if (FilterCriteria.Any())
				{
					foreach (var criteria in FilterCriteria)
					{
						if (criteria.Value[0].Value == "(Empty)")
						{
							Plays = Plays.Where(play => !play.PlayData.ContainsKey(criteria.Key) ||
												(play.PlayData.ContainsKey(criteria.Key) && (play.PlayData[criteria.Key] == null ||
												String.IsNullOrEmpty(play.PlayData[criteria.Key].ToString())))).ToList();

						}
						else if (criteria.Value[0].Value == "(Not Empty)")
						{
							Plays = Plays.Where(play => play.PlayData.ContainsKey(criteria.Key) &&
												(play.PlayData[criteria.Key] != null &&
												!String.IsNullOrEmpty(play.PlayData[criteria.Key].ToString()))).ToList();
						}
						else
						{
							var values = criteria.Value.Select(x => x.Value);
							// A play matches when the string form of its value equals one of the
							// selected values. Example: criteria "A","B" keep plays whose value is
							// "A" or "B", and drop plays with null or missing values.
							Plays = Plays.Where(play => play.PlayData.Keys.Contains(criteria.Key) &&
												(play.PlayData[criteria.Key] != null &&
												 values.Contains(play.PlayData[criteria.Key].ToString()))).ToList();
						}
					}
					IsDataFiltered = true;
				}
				else
				{
					IsDataFiltered = false;
				}

				if (TableView != null)
				{
					// The current sort is applied again, because the filtered list is built in
					// AllPlays order.
					for (var i = 0; i < TableView.SortDescriptors.Length; i++)
					{
						Sort(TableView.SortDescriptors[i].Key, TableView.SortDescriptors[i].Ascending);
					}
					TableView.ReloadData();
				}

				// The previous play is selected again if it is still visible. Otherwise the first
				// row is selected, and the main view controller is told the first play's first
				// media id. If no rows remain, nothing is selected.
				if (currentSelectedPlay != null && Plays.Contains(currentSelectedPlay))
				{
					TableView.SelectRow(Plays.IndexOf(currentSelectedPlay), false);
				}
				else if (Plays.Any())
				{
					((PlaylistDelegate)TableView.Delegate).isMouseChange = true;
					TableView.SelectRow(0, false);
					TempoMessenger.SendNotification(this, new Message(Command.SetCurrentMediaObjectId, Plays[0].Views[0].MediaId), "mainviewcontroller");
				}
			}
			catch (Exception ex)
			{
				Logger.Error("SelectedRow: " + TableView.SelectedRow + " Error: " + ex);
			}
		}

		public void RemoveAllFilters()
		{
			try
			{
				// Header highlighting is cleared for each filtered column before the criteria are
				// dropped.
				foreach (var columnName in this.FilterCriteria.Keys)
				{
					var column = this.TableView.TableColumns().FirstOrDefault(x => x.Title == columnName);
					if (column != null && column.HeaderCell.Highlighted)
					{
						column.HeaderCell.Highlighted = false;
					}
				}
				FilterCriteria.Clear();
				// With no criteria left, this sets Plays back to the full list and applies the
				// current sort again.
				UpdatePlaylistCriteria();
			}
			catch (Exception ex)
			{
				Logger.Error(ex);
			}
		}

		public void SetSource(List<PlayMac> plays)
		{
			try
			{
				// Filters are removed and the table's sort descriptors are emptied before the new
				// data arrives, so the new list is shown unfiltered and in the order given.
				if (this.IsDataFiltered)
				{
					RemoveAllFilters();
				}

				if (this.IsDataSorted)
				{
					this.TableView.SortDescriptors = new NSSortDescriptor[0];
				}

				FilterCriteria.Clear();
				// Both fields point at the same list that was passed in.
				this.AllPlays = plays;
				this.Plays = plays;

				// Let the UI know data has changed
				this.TableView.ReloadData();
			}
			catch (Exception ex)
			{
				Logger.Error(ex);
			}
		}

		#endregion

		#region Methods

		public bool CanFilterColumn(string columnName)
		{
			try
			{
				// Accepts every column name.
				return true;
			}
			catch (Exception ex)
			{
				Logger.Error(ex);
				return false;
			}
		}

		public List<FilterColumnData> GetFilterDialogData(string columnName)
		{
			try
			{
				List<string> values;
				// True when there are no filters, or when the only filter is on this column. In
				// that case the dialog lists values from all plays; otherwise it lists only values
				// still visible under the other filters. Example: with filters on A and B, opening
				// B lists values from Plays.
				var useAllPlays = !(FilterCriteria.Count > 0 && (FilterCriteria.Count != 1 || !FilterCriteria.ContainsKey(columnName)));
				if (useAllPlays)
				{
					values = this.AllPlays.Where(play => play.PlayData.ContainsKey(columnName) && play.PlayData[columnName] != null)
										.Select(x => x.PlayData[columnName].ToString())
										.Distinct()
										.ToList();
				}
				else
				{
					values = this.Plays.Where(play => play.PlayData.ContainsKey(columnName) && play.PlayData[columnName] != null)
										.Select(x => x.PlayData[columnName].ToString())
										.Distinct()
										.ToList();
				}

				// add the filter dialog data
				var filterDialogData = new List<FilterColumnData>();
				// Distinct non-empty string forms become entries. IsChecked is set only when this
				// column already has criteria.
				foreach (var item in values)
				{
					if (!String.IsNullOrEmpty(item))
					{
						var filterData = new FilterColumnData() { Value = item };
						if (FilterCriteria.ContainsKey(columnName))
						{
							if (FilterCriteria[columnName].Any(x => x.Value == item))
							{
								filterData.IsChecked = true;
							}
							else
							{
								filterData.IsChecked = false;
							}
						}
						filterDialogData.Add(filterData);
					}
				}

				// If you have data sort the list
				if (filterDialogData.Any())
				{
					// Get the column to get the type
					var column = this.TableView.TableColumns().FirstOrDefault(x => x.Title == columnName) as MacTempoColumn;
					if (column != null)
					{
						var type = column.ColumnDataType;
						switch (type)
						{
							case (UnboundColumnType.Decimal):
								var sortedValues = new List<double>();
								foreach (var item in filterDialogData)
								{
									// Numeric columns are ordered by value, not by text. Each
									// sorted number is mapped back to an unused entry, so strings
									// that parse to the same number (such as "1" and "1.0") both
									// stay in the list. Non-numeric text throws.
									sortedValues.Add(Convert.ToDouble(item.Value));
								}
								sortedValues.Sort();
								var sorted = new List<FilterColumnData>();
								foreach (var item in sortedValues)
								{
									sorted.Add(filterDialogData.FirstOrDefault(x => Convert.ToDouble(x.Value) == item && !sorted.Contains(x)));
								}
								filterDialogData = sorted;
								break;
							case (UnboundColumnType.Integer):
								var sortedIntegerValues = new List<int>();
								foreach (var item in filterDialogData)
								{
									sortedIntegerValues.Add(Convert.ToInt32(item.Value));
								}
								sortedIntegerValues.Sort();
								var sortedIntegers = new List<FilterColumnData>();
								foreach (var item in sortedIntegerValues)
								{
									sortedIntegers.Add(filterDialogData.FirstOrDefault(x => Convert.ToInt32(x.Value) == item && !sortedIntegers.Contains(x)));
								}
								filterDialogData = sortedIntegers;
								break;
							default:
								// All other types are ordered by their string value.
								filterDialogData = filterDialogData.OrderBy(x => x.Value).ToList();
								break;
						}
					}
				}

				// Insert but All option
				filterDialogData.Insert(0, new FilterColumnData() { IsChecked = false, Value = "(All)" });

				// check for empty, among data accross all the records if column was not filtered
				// OR Just Among filtered records if it was
				if (useAllPlays)
				{
					// "(Empty)" goes at index 1 when any play in the chosen set lacks a value.
					// "(Not Empty)" follows it at index 2, or goes at index 1 if there is no
					// "(Empty)" entry. Each is checked when it is the active criteria for this
					// column. Example result: (All), (Empty), (Not Empty), then the sorted values.
					if (this.AllPlays.Any(play => !play.PlayData.ContainsKey(columnName) || (play.PlayData.ContainsKey(columnName) && (play.PlayData[columnName] == null || String.IsNullOrEmpty(play.PlayData[columnName].ToString())))))
					{
						var empCheck = false;
						if (FilterCriteria.Any(x => x.Key == columnName && x.Value.Any(y => y.Value == "(Empty)")))
						{
							empCheck = true;
						}
						filterDialogData.Insert(1, new FilterColumnData() { IsChecked = empCheck, Value = "(Empty)" });
					}
					if (this.AllPlays.Any(play => play.PlayData.ContainsKey(columnName) && play.PlayData[columnName] != null && !String.IsNullOrEmpty(play.PlayData[columnName].ToString())))
					{
						var index = 2;
						if (filterDialogData[1].Value != "(Empty)")
						{
							index = 1;
						}
						var nonEmpCheck = false;
						if (FilterCriteria.Any(x => x.Key == columnName && x.Value.Any(y => y.Value == "(Not Empty)")))
						{
							nonEmpCheck = true;
						}
						filterDialogData.Insert(index, new FilterColumnData() { IsChecked = nonEmpCheck, Value = "(Not Empty)" });
					}
				}
				else
				{
					if (this.Plays.Any(play => !play.PlayData.ContainsKey(columnName) || (play.PlayData.ContainsKey(columnName) && (play.PlayData[columnName] == null || String.IsNullOrEmpty(play.PlayData[columnName].ToString())))))
					{
						var empCheck = false;
						if (FilterCriteria.Any(x => x.Key == columnName && x.Value.Any(y => y.Value == "(Empty)")))
						{
							empCheck = true;
						}
						filterDialogData.Insert(1, new FilterColumnData() { IsChecked = empCheck, Value = "(Empty)" });
					}
					if (this.Plays.Any(play => play.PlayData.ContainsKey(columnName) && play.PlayData[columnName] != null && !String.IsNullOrEmpty(play.PlayData[columnName].ToString())))
					{
						var index = 2;
						if (filterDialogData[1].Value != "(Empty)")
						{
							index = 1;
						}
						var nonEmpCheck = false;
						if (FilterCriteria.Any(x => x.Key == columnName && x.Value.Any(y => y.Value == "(Not Empty)")))
						{
							nonEmpCheck = true;
						}
						filterDialogData.Insert(index, new FilterColumnData() { IsChecked = nonEmpCheck, Value = "(Not Empty)" });
					}
				}

				return filterDialogData;
			}
			catch (Exception ex)
			{
				Logger.Error(ex);
				// The error is logged and then rethrown to the caller.
				throw;
			}
		}

		public void ClearColumnFilter(string columnName)
		{
			try
			{
				if (FilterCriteria.ContainsKey(columnName))
				{
					// Removes the criteria and resets the header but does not refilter the rows.
					// Callers run UpdatePlaylistCriteria afterwards.
					FilterCriteria.Remove(columnName);
				}

				var column = this.TableView.TableColumns().FirstOrDefault(x => x.Title == columnName) as MacTempoColumn;
				if (column != null)
				{
					column.IsFiltered = false;
					column.HeaderCell.Highlighted = false;
				}
			}
			catch (Exception ex)
			{
				Logger.Error(ex);
			}
		}
		#endregion
	}
}
