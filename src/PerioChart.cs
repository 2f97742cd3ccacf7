/*
 * Holds a periodontal chart as a grid of nullable values indexed by tooth number, field and site,
 * plus a free-text note. Writes go through Set and SetNote, which skip unchanged values and
 * otherwise bump Revision together with ValuesRevision or NoteRevision, so callers can spot
 * changes by comparing counters. Keys lists every addressable cell, giving tooth-level fields only
 * site B, and DifferingCells walks it to compare two charts cell by cell.
 */
namespace BrideTro.Perio;

using System;
using System.Collections.Generic;
using System.Linq;

///<summary>The dataset in memory, read by tooth, by measure and by site, and compared wholesale against another one.<para/>
///Per-site markers are stored as a bitmask; an empty bitmask is held as no value and reads back as 0.<para/>
///Teeth are never deleted; presence is <see cref="Field.Missing"/>.<para/>
///The note is kept in <see cref="Note"/>, capped at <see cref="NoteLength"/>.</summary>
public sealed class PerioChart
{
  public const int NoteLength = 2000;
  ///<summary>The note the dentist dictated or typed, with line endings normalized.</summary>
  public string Note { get; private set; } = "";

  /// <summary>
  /// The tooth number is used directly as the first index, so Teeth.Require must keep it within
  /// 0..32 before any access.
  /// </summary>
  readonly int?[,,] _cells = new int?[33, FieldCount, 6];
  static readonly int FieldCount = Enum.GetValues<Field>().Length;

  public long Revision { get; private set; }
  public long ValuesRevision { get; private set; }

  public int? Get(CellKey key)
  {
    Teeth.Require(key.Tooth);
    var value = _cells[key.Tooth, (int)key.Field, (int)key.Site];
    return key.Field == Field.Markers ? value ?? 0 : value;
  }

  internal void Set(CellKey key, int? value)
  {
    Teeth.Require(key.Tooth);
    ref var cell = ref _cells[key.Tooth, (int)key.Field, (int)key.Site];
    // A zero bitmask is stored as null, so an empty mask and an unset cell compare equal; setting
    // markers to 0 on an unset cell returns early without bumping either revision.
    int? stored = key.Field == Field.Markers && value == 0 ? null : value;
    if (cell == stored)
      return;
    cell = stored;
    Revision++;
    ValuesRevision++;
  }

  public static string NormalizeNote(string? note)
  {
    var text = (note ?? "").ReplaceLineEndings("\r\n").TrimEnd();
    // After cutting at NoteLength the text is trimmed again, so a cut that lands on whitespace can
    // leave a note shorter than NoteLength.
    return text.Length <= NoteLength ? text : text[..NoteLength].TrimEnd();
  }

  internal void SetNote(string note)
  {
    var text = NormalizeNote(note);
    if (text == Note)
      return;
    Note = text;
    NoteRevision++;
    Revision++;
  }

  /// <summary>
  /// Unlike SetNote, this replaces the note without touching any revision counter.
  /// </summary>
  internal void LoadNote(string note) => Note = NormalizeNote(note);

  public long NoteRevision { get; private set; }
  public PerioChart Copy()
  {
    var copy = new PerioChart
    {
      Revision = Revision, ValuesRevision = ValuesRevision,
      Note = Note, NoteRevision = NoteRevision,
    };
    // Array.Copy walks the three-dimensional grid as one flat run of elements, so the copy's cells
    // are independent of this chart's.
    Array.Copy(_cells, copy._cells, _cells.Length);
    return copy;
  }
  public static IEnumerable<CellKey> Keys
  {
    get
    {
      foreach (var tooth in Teeth.All)
        foreach (var field in Enum.GetValues<Field>())
        {
          var sites = CellKey.IsToothLevel(field) ? (IReadOnlyList<Site>)[Site.B] : Sites.All;
          foreach (var site in sites)
            yield return new CellKey(tooth, field, site);
        }
    }
  }

  /// <summary>
  /// Comparing through Get means an unset markers cell and a zero one count as equal.
  /// </summary>
  public IEnumerable<CellKey> DifferingCells(PerioChart other) =>
    Keys.Where(key => Get(key) != other.Get(key));

  public int? Get(int tooth, Field field, Site site) => Get(new CellKey(tooth, field, site));
  public int? Probing(int tooth, Site site) => Get(tooth, Field.Probing, site);
  public int? GingivalMargin(int tooth, Site site) => Get(tooth, Field.GingivalMargin, site);
  public int? Mgj(int tooth, Site site) => Get(tooth, Field.Mgj, site);
  public int? Furcation(int tooth, Site site) => Get(tooth, Field.Furcation, site);
  public Markers MarkersAt(int tooth, Site site) => (Markers)Get(tooth, Field.Markers, site).GetValueOrDefault();
  public int? Mobility(int tooth) => Get(CellKey.ToothLevel(tooth, Field.Mobility));
  public bool IsMissing(int tooth) => Get(CellKey.ToothLevel(tooth, Field.Missing)).GetValueOrDefault() == 1;

  public IReadOnlySet<int> MissingTeeth => Teeth.All.Where(IsMissing).ToHashSet();

  public bool HasValues => Teeth.All.Any(HasAnyValue);

  public bool HasAnyValue(int tooth)
  {
    foreach (var field in Enum.GetValues<Field>())
    {
      if (field == Field.Missing)
        continue;
      if (CellKey.IsToothLevel(field))
      {
        if (Get(CellKey.ToothLevel(tooth, field)).HasValue)
          return true;
      }
      else
      {
        foreach (var site in Sites.All)
        {
          var value = Get(tooth, field, site);
          // Markers count only when some bit is set, because Get reads an unset markers cell as 0,
          // never null.
          if (field == Field.Markers ? value > 0 : value.HasValue)
            return true;
        }
      }
    }
    return false;
  }
}
