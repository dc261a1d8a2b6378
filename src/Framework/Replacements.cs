using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.CodeAnalysis.Text;

namespace APIUpdater.Framework.Core.Replacements
{
    /// <summary>
    /// A place in the original text; Line and Column are both 1-based.
    /// </summary>
    public readonly record struct SourcePosition(int Line, int Column);

    /// <summary>
    /// Original text from Start to End; End is the column of the last character, inclusive.
    /// </summary>
    public readonly record struct SourceRange(SourcePosition Start, SourcePosition End);

    /// <summary>
    /// A queued move of a range of text. With InclusiveRange false the characters are Start..End-1, and the inserts
    /// at Start and at End travel with them.
    /// </summary>
    public class MoveUpdate
    {
        public MoveUpdate(SourceRange range)
        {
            Range = range;
        }

        public SourceRange Range { get; }

        public bool InclusiveRange { get; set; } = true;
    }

    /// <summary>
    /// Collects the edits of one round on one file, all at positions in the round's original text, and applies them
    /// at once.
    /// </summary>
    public class UpdateCollector
    {
        // Inserts, and moves inserted at their target (Moved set), in the order they were queued.
        readonly List<(SourcePosition At, string Text, MoveUpdate Moved)> insertions = new List<(SourcePosition, string, MoveUpdate)>();
        readonly List<SourceRange> removals = new List<SourceRange>();

        public void Insert(SourcePosition position, string text)
        {
            insertions.Add((position, text, null));
        }

        public void Remove(SourceRange range)
        {
            removals.Add(range);
        }

        public void Replace(SourceRange range, string text)
        {
            Remove(range);
            Insert(range.Start, text);
        }

        public MoveUpdate Move(SourceRange range, SourcePosition position)
        {
            var update = new MoveUpdate(range);
            insertions.Add((position, null, update));
            return update;
        }

        public string Apply(SourceText text)
        {
            int Offset(SourcePosition position) => text.Lines[position.Line - 1].Start + position.Column - 1;

            var removed = new bool[text.Length + 1];
            foreach (var range in removals)
                for (var i = Offset(range.Start); i <= Offset(range.End); i++)
                    removed[i] = true;

            // Characters of a move are From..To-1; the inserts at From..To travel with them.
            var moves = insertions.Where(i => i.Moved != null).ToDictionary(
                i => i.Moved,
                i => (From: Offset(i.Moved.Range.Start), To: Offset(i.Moved.Range.End) + (i.Moved.InclusiveRange ? 1 : 0)));
            var insertionsAt = insertions.ToLookup(i => Offset(i.At));

            // The move that takes each offset's inserts and each offset's character; null where they stay.
            var insertsMovedWith = new MoveUpdate[text.Length + 1];
            var characterMovedWith = new MoveUpdate[text.Length + 1];
            foreach (var move in moves)
                for (var i = move.Value.From; i <= move.Value.To; i++)
                {
                    insertsMovedWith[i] = move.Key;
                    if (i < move.Value.To)
                        characterMovedWith[i] = move.Key;
                }

            string Render(int from, int to, MoveUpdate owner)
            {
                var result = new StringBuilder();
                for (var offset = from; offset <= to; offset++)
                {
                    if (insertsMovedWith[offset] == owner)
                    {
                        foreach (var insertion in insertionsAt[offset])
                            result.Append(insertion.Moved == null ? insertion.Text : Render(moves[insertion.Moved].From, moves[insertion.Moved].To, insertion.Moved));
                    }
                    if (offset < to && !removed[offset] && characterMovedWith[offset] == owner)
                        result.Append(text[offset]);
                }
                return result.ToString();
            }

            return Render(0, text.Length, null);
        }
    }
}
