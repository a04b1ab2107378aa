using System;
using System.Collections.Generic;
using Resources;

namespace QUANOVIO.IdPlus;

/// <summary>
/// In-view matches kept per document key.
/// </summary>
public static class IdPlusStore
{
  /// <summary>
  /// Keys are case-insensitive. Lists are never removed, so they last for the process.
  /// </summary>
  static readonly Dictionary<string, List<IdMatch>> _sessions =
    new Dictionary<string, List<IdMatch>>(StringComparer.OrdinalIgnoreCase);

  /// Returns the match list for a document key, creating an empty one on first use.
  public static List<IdMatch> For(string docKey)
  {
    // A null key shares the list stored under Strings.p().
    if (docKey == null) docKey = Strings.p();
    List<IdMatch> rows;
    if (!_sessions.TryGetValue(docKey, out rows))
    {
      rows = new List<IdMatch>();
      _sessions[docKey] = rows;
    }
    return rows;
  }

  /// Replaces the matches stored for a document key.
  public static void Set(string docKey, IEnumerable<IdMatch> items)
  {
    // The same list instance returned by For is refilled, so callers holding it see the new
    // contents.
    List<IdMatch> rows = For(docKey);
    rows.Clear();
    if (items != null) rows.AddRange(items);
  }
}
