/*
 * Ranks a fixed table of help entries against a free-text query and renders the best matches, or
 * every entry, as plain text. Tokenize turns the query into lowercased, de-duplicated tokens with
 * stop words and short fragments dropped. Score compares each token against an entry's heading,
 * keywords and body text, using BestWordMatch for prefix matching. BuildSummary keeps the entries
 * with a positive score, highest first, and formats each with AppendEntry. An empty query, or one
 * that matches nothing, falls back to BuildFullListing, which prints one line per entry. The
 * tables are static and read-only after type initialization, so every call works only on its own
 * locals.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace RevitBridge;

internal static class HelpIndex
{
    /// <summary>
    /// Mutable field holder filled through object initializers in Entries; ShowWarning stays false
    /// unless an entry sets it.
    /// </summary>
    internal sealed class HelpEntry
    {
        public string Title;

        public string Category;

        public string Source;

        public string Description;

        public string Example;

        public string Note;

        /// <summary>
        /// Space-separated terms. Score lowercases them and drops empty pieces, so repeated spaces
        /// do no harm.
        /// </summary>
        public string Keywords;

        /// <summary>
        /// When true, AppendEntry adds one extra line after the note. Only BuildSummary output
        /// shows it, never the full listing.
        /// </summary>
        public bool ShowWarning;
    }

    /// <summary>
    /// Array order is significant. BuildFullListing prints in this order, and because LINQ's
    /// OrderByDescending is a stable sort, entries with equal scores keep this order in
    /// BuildSummary. Several entries call the same resource method for Source and so share that
    /// value.
    /// </summary>
    private static readonly HelpEntry[] Entries = new HelpEntry[]
    {
        new HelpEntry
        {
            Title = Resources.Strings.HK(),
            Category = Resources.Strings.Hk(),
            Source = Resources.Strings.HL(),
            Description = Resources.Strings.Hl(),
            Example = Resources.Strings.HM(),
            Note = Resources.Strings.Hm(),
            Keywords = Resources.Strings.HN()
        },
        new HelpEntry
        {
            Title = Resources.Strings.Hn(),
            Category = Resources.Strings.HO(),
            Source = Resources.Strings.HL(),
            Description = Resources.Strings.Ho(),
            Example = Resources.Strings.HP(),
            Note = Resources.Strings.Hp(),
            Keywords = Resources.Strings.HQ()
        },
        new HelpEntry
        {
            Title = Resources.Strings.Hq(),
            Category = Resources.Strings.HR(),
            Source = Resources.Strings.HL(),
            Description = Resources.Strings.Hr(),
            Example = Resources.Strings.HS(),
            Note = Resources.Strings.Hs(),
            Keywords = Resources.Strings.HT()
        },
        new HelpEntry
        {
            Title = Resources.Strings.Ht(),
            Category = Resources.Strings.HU(),
            Source = Resources.Strings.Hu(),
            Description = Resources.Strings.HV(),
            Example = Resources.Strings.Hv(),
            Note = Resources.Strings.HW(),
            Keywords = Resources.Strings.Hw()
        },
        new HelpEntry
        {
            Title = Resources.Strings.HX(),
            Category = Resources.Strings.Hx(),
            Source = Resources.Strings.Hu(),
            Description = Resources.Strings.HY(),
            Example = Resources.Strings.Hy(),
            Note = Resources.Strings.HZ(),
            Keywords = Resources.Strings.Hz()
        },
        new HelpEntry
        {
            Title = Resources.Strings.hA(),
            Category = Resources.Strings.ha(),
            Source = Resources.Strings.Hu(),
            Description = Resources.Strings.hB(),
            Example = Resources.Strings.hb(),
            Note = Resources.Strings.hC(),
            Keywords = Resources.Strings.hc()
        },
        new HelpEntry
        {
            Title = Resources.Strings.hD(),
            Category = Resources.Strings.hd(),
            Source = Resources.Strings.Hu(),
            Description = Resources.Strings.hE(),
            Example = Resources.Strings.he(),
            Note = Resources.Strings.hF(),
            Keywords = Resources.Strings.hf()
        },
        new HelpEntry
        {
            Title = Resources.Strings.hG(),
            Category = Resources.Strings.hg(),
            Source = Resources.Strings.Hu(),
            Description = Resources.Strings.hH(),
            Example = Resources.Strings.hh(),
            Note = Resources.Strings.hI(),
            Keywords = Resources.Strings.hi()
        },
        new HelpEntry
        {
            Title = Resources.Strings.hJ(),
            Category = Resources.Strings.hj(),
            Source = Resources.Strings.Hu(),
            Description = Resources.Strings.hK(),
            Example = Resources.Strings.hk(),
            Note = Resources.Strings.hL(),
            Keywords = Resources.Strings.hl()
        },
        new HelpEntry
        {
            Title = Resources.Strings.hM(),
            Category = Resources.Strings.hm(),
            Source = Resources.Strings.hN(),
            Description = Resources.Strings.hn(),
            Example = Resources.Strings.hO(),
            Note = Resources.Strings.ho(),
            Keywords = Resources.Strings.hP()
        },
        new HelpEntry
        {
            Title = Resources.Strings.hp(),
            Category = Resources.Strings.hQ(),
            Source = Resources.Strings.hN(),
            Description = Resources.Strings.hq(),
            Example = Resources.Strings.hR(),
            Note = Resources.Strings.hr(),
            Keywords = Resources.Strings.hS()
        },
        new HelpEntry
        {
            Title = Resources.Strings.hs(),
            Category = Resources.Strings.hT(),
            Source = Resources.Strings.hN(),
            Description = Resources.Strings.ht(),
            Example = Resources.Strings.hU(),
            Note = Resources.Strings.hu(),
            Keywords = Resources.Strings.hV()
        },
        new HelpEntry
        {
            Title = Resources.Strings.hv(),
            Category = Resources.Strings.hW(),
            Source = Resources.Strings.hN(),
            Description = Resources.Strings.hw(),
            Example = Resources.Strings.hX(),
            Note = Resources.Strings.hx(),
            Keywords = Resources.Strings.hY()
        },
        new HelpEntry
        {
            Title = Resources.Strings.gk(),
            Category = Resources.Strings.hy(),
            Source = Resources.Strings.hN(),
            Description = Resources.Strings.hZ(),
            Example = Resources.Strings.hz(),
            Note = Resources.Strings.IA(),
            Keywords = Resources.Strings.Ia()
        },
        new HelpEntry
        {
            Title = Resources.Strings.IB(),
            Category = Resources.Strings.Ib(),
            Source = Resources.Strings.IC(),
            Description = Resources.Strings.Ic(),
            Example = Resources.Strings.ID(),
            Note = Resources.Strings.Id(),
            Keywords = Resources.Strings.IE()
        },
        new HelpEntry
        {
            Title = Resources.Strings.Ie(),
            Category = Resources.Strings.IF(),
            Source = Resources.Strings.IC(),
            Description = Resources.Strings.If(),
            Example = Resources.Strings.IG(),
            Note = Resources.Strings.Ig(),
            Keywords = Resources.Strings.IH()
        },
        new HelpEntry
        {
            Title = Resources.Strings.Ih(),
            Category = Resources.Strings.II(),
            Source = Resources.Strings.IC(),
            Description = Resources.Strings.Ii(),
            Example = Resources.Strings.IJ(),
            Note = Resources.Strings.Ij(),
            Keywords = Resources.Strings.IK()
        },
        new HelpEntry
        {
            Title = Resources.Strings.Ik(),
            Category = Resources.Strings.IL(),
            Source = Resources.Strings.IC(),
            Description = Resources.Strings.Il(),
            Example = Resources.Strings.IM(),
            Note = Resources.Strings.Im(),
            Keywords = Resources.Strings.IN()
        },
        new HelpEntry
        {
            Title = Resources.Strings.In(),
            Category = Resources.Strings.IO(),
            Source = Resources.Strings.Io(),
            Description = Resources.Strings.IP(),
            Example = Resources.Strings.Ip(),
            Note = Resources.Strings.IQ(),
            Keywords = Resources.Strings.Iq()
        },
        new HelpEntry
        {
            Title = Resources.Strings.IR(),
            Category = Resources.Strings.Ir(),
            Source = Resources.Strings.Io(),
            ShowWarning = true,
            Description = Resources.Strings.IS(),
            Example = Resources.Strings.Is(),
            Note = Resources.Strings.IT(),
            Keywords = Resources.Strings.It()
        },
        new HelpEntry
        {
            Title = Resources.Strings.IU(),
            Category = Resources.Strings.Iu(),
            Source = Resources.Strings.Io(),
            ShowWarning = true,
            Description = Resources.Strings.IV(),
            Example = Resources.Strings.Iv(),
            Note = Resources.Strings.IW(),
            Keywords = Resources.Strings.Iw()
        },
        new HelpEntry
        {
            Title = Resources.Strings.fW(),
            Category = Resources.Strings.IX(),
            Source = Resources.Strings.Io(),
            Description = Resources.Strings.Ix(),
            Example = Resources.Strings.IY(),
            Note = Resources.Strings.Iy(),
            Keywords = Resources.Strings.IZ()
        },
        new HelpEntry
        {
            Title = Resources.Strings.Iz(),
            Category = Resources.Strings.iA(),
            Source = Resources.Strings.Io(),
            Description = Resources.Strings.ia(),
            Example = Resources.Strings.iB(),
            Note = Resources.Strings.ib(),
            Keywords = Resources.Strings.iC()
        },
        new HelpEntry
        {
            Title = Resources.Strings.ic(),
            Category = Resources.Strings.iD(),
            Source = Resources.Strings.id(),
            Description = Resources.Strings.iE(),
            Example = Resources.Strings.ie(),
            Note = Resources.Strings.iF(),
            Keywords = Resources.Strings.@if()
        },
        new HelpEntry
        {
            Title = Resources.Strings.iG(),
            Category = Resources.Strings.ig(),
            Source = Resources.Strings.id(),
            Description = Resources.Strings.iH(),
            Example = Resources.Strings.ih(),
            Note = Resources.Strings.iI(),
            Keywords = Resources.Strings.ii()
        },
        new HelpEntry
        {
            Title = Resources.Strings.iJ(),
            Category = Resources.Strings.ij(),
            Source = Resources.Strings.id(),
            Description = Resources.Strings.iK(),
            Example = Resources.Strings.ik(),
            Note = Resources.Strings.iL(),
            Keywords = Resources.Strings.il()
        },
        new HelpEntry
        {
            Title = Resources.Strings.iM(),
            Category = Resources.Strings.im(),
            Source = Resources.Strings.id(),
            Description = Resources.Strings.iN(),
            Example = Resources.Strings.@in(),
            Note = Resources.Strings.iO(),
            Keywords = Resources.Strings.io()
        },
        new HelpEntry
        {
            Title = Resources.Strings.iP(),
            Category = Resources.Strings.ip(),
            Source = Resources.Strings.iQ(),
            Description = Resources.Strings.iq(),
            Example = Resources.Strings.iR(),
            Note = Resources.Strings.ir(),
            Keywords = Resources.Strings.iS()
        },
        new HelpEntry
        {
            Title = Resources.Strings.@is(),
            Category = Resources.Strings.iT(),
            Source = Resources.Strings.iQ(),
            ShowWarning = true,
            Description = Resources.Strings.it(),
            Example = Resources.Strings.iU(),
            Note = Resources.Strings.iu(),
            Keywords = Resources.Strings.iV()
        },
        new HelpEntry
        {
            Title = Resources.Strings.iv(),
            Category = Resources.Strings.iW(),
            Source = Resources.Strings.iQ(),
            Description = Resources.Strings.iw(),
            Example = Resources.Strings.iX(),
            Note = Resources.Strings.ix(),
            Keywords = Resources.Strings.iY()
        },
        new HelpEntry
        {
            Title = Resources.Strings.iy(),
            Category = Resources.Strings.iZ(),
            Source = Resources.Strings.iQ(),
            Description = Resources.Strings.iz(),
            Example = Resources.Strings.JA(),
            Note = Resources.Strings.Ja(),
            Keywords = Resources.Strings.JB()
        },
        new HelpEntry
        {
            Title = Resources.Strings.Jb(),
            Category = Resources.Strings.JC(),
            Source = Resources.Strings.iQ(),
            Description = Resources.Strings.Jc(),
            Example = Resources.Strings.JD(),
            Note = Resources.Strings.Jd(),
            Keywords = Resources.Strings.JE()
        },
        new HelpEntry
        {
            Title = Resources.Strings.Je(),
            Category = Resources.Strings.JF(),
            Source = Resources.Strings.Jf(),
            Description = Resources.Strings.JG(),
            Example = Resources.Strings.Jg(),
            Note = Resources.Strings.JH(),
            Keywords = Resources.Strings.Jh()
        },
        new HelpEntry
        {
            Title = Resources.Strings.JI(),
            Category = Resources.Strings.Ji(),
            Source = Resources.Strings.Jf(),
            Description = Resources.Strings.JJ(),
            Example = Resources.Strings.Jj(),
            Note = Resources.Strings.JK(),
            Keywords = Resources.Strings.Jk()
        },
        new HelpEntry
        {
            Title = Resources.Strings.JL(),
            Category = Resources.Strings.Jl(),
            Source = Resources.Strings.Jf(),
            Description = Resources.Strings.JM(),
            Example = Resources.Strings.Jm(),
            Note = Resources.Strings.JN(),
            Keywords = Resources.Strings.Jn()
        },
        new HelpEntry
        {
            Title = Resources.Strings.JO(),
            Category = Resources.Strings.Jo(),
            Source = Resources.Strings.JP(),
            Description = Resources.Strings.Jp(),
            Example = Resources.Strings.JQ(),
            Note = Resources.Strings.Jq(),
            Keywords = Resources.Strings.JR()
        },
        new HelpEntry
        {
            Title = Resources.Strings.ge(),
            Category = Resources.Strings.Jr(),
            Source = Resources.Strings.JS(),
            Description = Resources.Strings.Js(),
            Example = Resources.Strings.JT(),
            Note = Resources.Strings.Jt(),
            Keywords = Resources.Strings.JU()
        },
        new HelpEntry
        {
            Title = Resources.Strings.Ju(),
            Category = Resources.Strings.JV(),
            Source = Resources.Strings.Jv(),
            Description = Resources.Strings.JW(),
            Example = Resources.Strings.Jw(),
            Note = Resources.Strings.JX(),
            Keywords = Resources.Strings.Jx()
        },
        new HelpEntry
        {
            Title = Resources.Strings.JY(),
            Category = Resources.Strings.Jy(),
            Source = Resources.Strings.JS(),
            Description = Resources.Strings.JZ(),
            Example = Resources.Strings.Jz(),
            Note = Resources.Strings.jA(),
            Keywords = Resources.Strings.ja()
        },
        new HelpEntry
        {
            Title = Resources.Strings.eX(),
            Category = Resources.Strings.jB(),
            Source = Resources.Strings.jb(),
            Description = Resources.Strings.jC(),
            Example = Resources.Strings.jc(),
            Note = Resources.Strings.jD(),
            Keywords = Resources.Strings.jd()
        },
        new HelpEntry
        {
            Title = Resources.Strings.gl(),
            Category = Resources.Strings.jE(),
            Source = Resources.Strings.je(),
            Description = Resources.Strings.jF(),
            Example = Resources.Strings.jf(),
            Note = Resources.Strings.jG(),
            Keywords = Resources.Strings.jg()
        }
    };

    /// <summary>
    /// FlushToken compares tokens to these by exact ordinal equality after lowercasing the query.
    /// An entry only removes a token if it equals that lowercased form.
    /// </summary>
    private static readonly string[] StopWords = new string[]
    {
        Resources.Strings.jH(),
        Resources.Strings.jh(),
        Resources.Strings.jI(),
        Resources.Strings.ji(),
        Resources.Strings.jJ(),
        Resources.Strings.jj(),
        Resources.Strings.jK(),
        Resources.Strings.jk(),
        Resources.Strings.jL(),
        Resources.Strings.jl(),
        Resources.Strings.jM(),
        Resources.Strings.jm(),
        Resources.Strings.jN(),
        Resources.Strings.jn(),
        Resources.Strings.jO(),
        Resources.Strings.jo(),
        Resources.Strings.jP(),
        Resources.Strings.jp(),
        Resources.Strings.jQ(),
        Resources.Strings.jq(),
        Resources.Strings.jR(),
        Resources.Strings.jr(),
        Resources.Strings.jS(),
        Resources.Strings.js(),
        Resources.Strings.jT(),
        Resources.Strings.jt(),
        Resources.Strings.jU(),
        Resources.Strings.ju(),
        Resources.Strings.jV(),
        Resources.Strings.jv(),
        Resources.Strings.jW(),
        Resources.Strings.jw(),
        Resources.Strings.jX(),
        Resources.Strings.jx(),
        Resources.Strings.jY(),
        Resources.Strings.jy(),
        Resources.Strings.jZ(),
        Resources.Strings.jz(),
        Resources.Strings.KA(),
        Resources.Strings.Ka(),
        Resources.Strings.KB(),
        Resources.Strings.Kb(),
        Resources.Strings.KC(),
        Resources.Strings.Kc(),
        Resources.Strings.KD(),
        Resources.Strings.Kd(),
        Resources.Strings.KE(),
        Resources.Strings.Ke(),
        Resources.Strings.KF(),
        Resources.Strings.Kf(),
        Resources.Strings.KG(),
        Resources.Strings.Kg(),
        Resources.Strings.KH(),
        Resources.Strings.Kh(),
        Resources.Strings.KI(),
        Resources.Strings.Ki(),
        Resources.Strings.KJ(),
        Resources.Strings.Kj(),
        Resources.Strings.KK(),
        Resources.Strings.Kk(),
        Resources.Strings.KL(),
        Resources.Strings.Kl(),
        Resources.Strings.KM(),
        Resources.Strings.Km(),
        Resources.Strings.KN(),
        Resources.Strings.Kn(),
        Resources.Strings.KO(),
        Resources.Strings.Ko(),
        Resources.Strings.KP()
    };

    /// <summary>
    /// Returns a block of up to maxResults full entries ranked by relevance to query. Values of
    /// zero or below still allow one result because of the Math.Max clamp.
    /// </summary>
    public static string BuildSummary(string query, int maxResults = 4)
    {
        // Null, blank or all-punctuation queries yield an empty list here, as does a query made
        // only of stop words or single non-Hangul characters.
        List<string> tokens = Tokenize(query);
        if (tokens.Count == 0)
        {
            // With nothing to search for, the caller still gets useful output: the complete short
            // listing instead of an empty result.
            return BuildFullListing();
        }

        // Scores every entry, discards zero scores, then sorts highest first and truncates. With
        // maxResults 4 and scores 22, 12, 12, 2, 2, the first four are kept, and the two 12s stay
        // in array order.
        List<ItemScore<HelpEntry, int>> matches = Entries
            .Select(entry => new ItemScore<HelpEntry, int>(entry, Score(entry, tokens)))
            .Where(match => match.score > 0)
            .OrderByDescending(match => match.score)
            .Take(Math.Max(1, maxResults))
            .ToList();
        // Tokens existed but no entry scored above zero, so the same full listing is returned as
        // for an empty query.
        if (matches.Count == 0)
        {
            return BuildFullListing();
        }

        StringBuilder builder = new StringBuilder();
        // Fixed header line and a blank line come before the entries. Each entry block ends with
        // its own blank line, so the footer string follows directly.
        builder.AppendLine(Resources.Strings.HE());
        builder.AppendLine();
        foreach (ItemScore<HelpEntry, int> match in matches)
        {
            AppendEntry(builder, match.Subject);
        }

        builder.AppendLine(Resources.Strings.He());
        return builder.ToString();
    }

    /// <summary>
    /// Lists every entry in array order as one line of title, category and description. Example,
    /// note, source and the warning line are left out. BuildSummary also calls this as its
    /// fallback.
    /// </summary>
    public static string BuildFullListing()
    {
        StringBuilder builder = new StringBuilder();
        // The header embeds the entry count between two resource strings, so it follows the array
        // length automatically when entries are added.
        builder.AppendLine(Resources.Strings.HF() + Entries.Length + Resources.Strings.Hf());
        builder.AppendLine();
        for (int i = 0; i < Entries.Length; i++)
        {
            HelpEntry entry = Entries[i];
            builder.AppendLine(Resources.Strings.aG() + entry.Title + Resources.Strings.HG() + entry.Category + Resources.Strings.Hg() + entry.Description);
        }

        return builder.ToString();
    }

    /// <summary>
    /// Writes one entry as heading, description, example and note lines, plus an optional warning
    /// line, and ends with a blank separator line that BuildSummary relies on.
    /// </summary>
    private static void AppendEntry(StringBuilder builder, HelpEntry entry)
    {
        builder.AppendLine(Resources.Strings.HH() + entry.Title + Resources.Strings.HG() + entry.Category + Resources.Strings.Hh() + entry.Source);
        builder.AppendLine(Resources.Strings.HI() + entry.Description);
        builder.AppendLine(Resources.Strings.Hi() + entry.Example);
        builder.AppendLine(Resources.Strings.HJ() + entry.Note);
        // Only entries flagged in Entries get this line.
        if (entry.ShowWarning)
        {
            builder.AppendLine(Resources.Strings.Hj());
        }

        builder.AppendLine();
    }

    /// <summary>
    /// Adds up one score per token. Each token takes only the first tier it reaches. A substring of
    /// the heading gives 12. A heading word that is a long prefix of the token gives 10. Otherwise
    /// the best keyword match gives 2–8. Failing that, a substring of the description, example or
    /// note gives 2. Example: a heading substring, an exact keyword and a body-only hit give 12 + 8
    /// + 2 = 22.
    /// </summary>
    private static int Score(HelpEntry entry, List<string> tokens)
    {
        // Title and category are joined and lowercased so the case-insensitive substring test
        // below can match across both.
        string heading = (entry.Title + Resources.Strings.gI() + entry.Category).ToLowerInvariant();
        char[] separator = new char[2]
        {
            ' ',
            '/'
        };
        // Splitting on space and '/' gives whole heading words for BestWordMatch. Empty pieces are
        // removed so that separators standing next to each other produce no zero-length words.
        string[] headingWords = heading.Split(separator, System.StringSplitOptions.RemoveEmptyEntries);
        // A null Keywords field is replaced before lowercasing, so entries without keywords still
        // reach the loop below.
        string[] rawKeywords = (entry.Keywords ?? Resources.Strings.p()).ToLowerInvariant().Split(' ');
        List<string> keywords = new List<string>();
        for (int i = 0; i < rawKeywords.Length; i++)
        {
            string text = rawKeywords[i];
            if (text.Length > 0)
            {
                keywords.Add(text);
            }
        }

        // Body text is only a last resort and scores the lowest tier, 2.
        string body = (entry.Description + Resources.Strings.gI() + entry.Example + Resources.Strings.gI() + entry.Note).ToLowerInvariant();
        int total = 0;
        foreach (string token in tokens)
        {
            // Substring match anywhere in the heading, so a partial word counts too. continue
            // stops the lower tiers from adding more for the same token.
            if (heading.Contains(token))
            {
                total += 12;
                continue;
            }

            // Any token equal to, or a prefix of, a heading word is already caught by the
            // substring test above. This tier therefore only fires when a heading word is a prefix
            // of the token at least half its length, which scores 6. Example: word "wall" and
            // token "walls" give 8 >= 5, so 10 points.
            if (BestWordMatch(headingWords, token) >= 6)
            {
                total += 10;
                continue;
            }

            // Keyword matching returns 8 for exact, 6 or 3 when a keyword prefixes the token, and
            // 5 or 2 when the token prefixes a keyword, and that value is added as is.
            int keywordScore = BestWordMatch(keywords.ToArray(), token);
            if (keywordScore > 0)
            {
                total += keywordScore;
            }
            else if (body.Contains(token))
            {
                // Reached only when no keyword matched at all. A weak keyword hit of 2 or 3
                // therefore blocks this body check rather than adding to it.
                total += 2;
            }
        }

        return total;
    }

    /// <summary>
    /// Returns the strongest match of token against any word, 0 when none. Exact equality scores 8.
    /// A word of two or more characters that prefixes the token scores 6 when it covers at least
    /// half the token, else 3. A token prefix of a word, both at least two characters, scores 5
    /// when the token covers at least half the word, else 2. Comparisons are ordinal, and callers
    /// pass lowercased text.
    /// </summary>
    private static int BestWordMatch(string[] words, string token)
    {
        int best = 0;
        for (int i = 0; i < words.Length; i++)
        {
            string word = words[i];
            int current = 0;
            if (word == token)
            {
                current = 8;
            }
            else if (word.Length >= 2 && token.StartsWith(word, System.StringComparison.Ordinal))
            {
                // Example: word "wa" and token "walls" give 2*2 = 4 < 5, so 3. Word "wall" and the
                // same token give 8 >= 5, so 6.
                current = ((word.Length * 2 >= token.Length) ? 6 : 3);
            }
            else if (word.Length >= 2 && token.Length >= 2 && word.StartsWith(token, System.StringComparison.Ordinal))
            {
                // Example: token "wal" and word "walls" give 3*2 = 6 >= 5, so 5. Token "wa" and
                // word "walls" give 4 < 5, so 2.
                current = ((token.Length * 2 >= word.Length) ? 5 : 2);
            }

            if (current > best)
            {
                best = current;
            }
        }

        return best;
    }

    /// <summary>
    /// Tests for the precomposed Hangul Syllables block U+AC00–U+D7A3. A single such character is a
    /// meaningful word, so FlushToken keeps it even though it is one character long.
    /// </summary>
    private static bool IsHangulSyllable(char character)
    {
        if (character < 44032 || character > 55203)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Splits the lowercased query on every character that is not a letter or digit. Punctuation,
    /// spaces and symbols all act as separators. Example: "Wall-tag, wall" yields "wall" and "tag",
    /// with the duplicate dropped.
    /// </summary>
    private static List<string> Tokenize(string query)
    {
        List<string> list = new List<string>();
        if (string.IsNullOrWhiteSpace(query))
        {
            return list;
        }

        StringBuilder sb = new StringBuilder();
        string text = query.ToLowerInvariant();
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            if (char.IsLetterOrDigit(c))
            {
                sb.Append(c);
            }
            else
            {
                FlushToken(list, sb);
            }
        }

        // Flushes the trailing run, because the loop only flushes when it meets a separator.
        FlushToken(list, sb);
        return list;
    }

    /// <summary>
    /// Ends the current token. It clears the buffer, then keeps the text only if it is long enough,
    /// is not a stop word, and is not already in the list, so first-occurrence order is preserved.
    /// </summary>
    private static void FlushToken(List<string> tokens, StringBuilder current)
    {
        if (current.Length == 0)
        {
            return;
        }

        string text = current.ToString();
        // The buffer is cleared before the early returns below, so a rejected fragment never leaks
        // into the next token.
        current.Clear();
        // One-character tokens are dropped unless they are a Hangul syllable. text[0] is safe
        // because the empty case returned above.
        if (text.Length < 2 && !IsHangulSyllable(text[0]))
        {
            return;
        }

        if (((System.ReadOnlySpan<string>)StopWords).Contains<string>(text))
        {
            return;
        }

        // Linear duplicate check. A repeated word must not be scored twice in Score.
        if (!tokens.Contains(text))
        {
            tokens.Add(text);
        }
    }
}
