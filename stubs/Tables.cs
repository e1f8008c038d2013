// Stand-in of RimWorld's prisoner inspect tab and pawn tables (Verse and RimWorld namespaces).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using Verse;

namespace RimWorld
{
    /// <summary>The prisoner tab of a selected pawn; its size is set again before each fill.</summary>
    public class ITab_Pawn_Visitor
    {
        /// <summary>
        /// Only the prisoner or guest label is drawn here, while RimWorld's visitor tab fills
        /// itself with the prisoner's settings.
        /// </summary>
        protected Vector2 size;
        private readonly Pawn selPawn;

        public ITab_Pawn_Visitor(Pawn pawn) { selPawn = pawn; }

        protected Pawn SelPawn => selPawn;
        public Vector2 Size => size;

        public void DoTabGUI()
        {
            size = new Vector2(400f, 200f);
            FillTab();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected virtual void FillTab()
        {
            Widgets.Label(new Rect(10f, 10f, 380f, 30f), (SelPawn.IsPrisonerOfColony ? "Prisoner: " : "Guest: ") + SelPawn.Name.ToStringShort);
        }
    }

    /// <summary>Shows an inspect tab as a window.</summary>
    public class Window_InspectTab : Window
    {
        public readonly ITab_Pawn_Visitor tab;

        public Window_InspectTab(ITab_Pawn_Visitor tab) { this.tab = tab; doCloseX = true; }

        public override void DoWindowContents(Rect inRect) => tab.DoTabGUI();
    }

    public class PawnColumnDef : Def
    {
        public Type workerClass;
        private PawnColumnWorker workerInt;

        public PawnColumnWorker Worker
        {
            get
            {
                if (workerInt == null)
                {
                    workerInt = (PawnColumnWorker)Activator.CreateInstance(workerClass);
                    workerInt.def = this;
                }
                return workerInt;
            }
        }
    }

    public class PawnTableDef : Def
    {
        public List<PawnColumnDef> columns = new List<PawnColumnDef>();
    }

    public abstract class PawnColumnWorker
    {
        public PawnColumnDef def;

        /// <summary>Shows the label; clicking it sorts the table by this column.</summary>
        public virtual void DoHeader(Rect rect, PawnTable table)
        {
            if (Widgets.ButtonText(new Rect(rect.x, rect.y, rect.width, 24f), def.label ?? "")) table.SortBy(this);
        }

        public abstract void DoCell(Rect rect, Pawn pawn, PawnTable table);
        public virtual int GetMinWidth(PawnTable table) => 60;
        public virtual int GetOptimalWidth(PawnTable table) => GetMinWidth(table);
        public virtual int GetMaxWidth(PawnTable table) => 1000;
        public virtual int GetMinHeaderHeight(PawnTable table) => 24;
        public virtual int Compare(Pawn a, Pawn b) => 0;
    }

    public class PawnColumnWorker_Label : PawnColumnWorker
    {
        public override void DoCell(Rect rect, Pawn pawn, PawnTable table) => Widgets.Label(rect, pawn.Name.ToStringShort);
        public override int GetMinWidth(PawnTable table) => 150;
        public override int Compare(Pawn a, Pawn b) => string.Compare(a.Name.ToStringShort, b.Name.ToStringShort, StringComparison.Ordinal);
    }

    public class PawnTable
    {
        private readonly PawnTableDef def;
        private readonly Func<IEnumerable<Pawn>> pawnsGetter;
        private PawnColumnWorker sortBy;
        private bool descending;

        public PawnTable(PawnTableDef def, Func<IEnumerable<Pawn>> pawnsGetter) { this.def = def; this.pawnsGetter = pawnsGetter; }

        /// <summary>Clicking the sorting column again flips the order.</summary>
        public void SortBy(PawnColumnWorker worker)
        {
            descending = sortBy == worker && !descending;
            sortBy = worker;
        }

        public List<Pawn> Pawns
        {
            get
            {
                List<Pawn> pawns = pawnsGetter().ToList();
                if (sortBy == null) return pawns;
                pawns = pawns.Select((p, i) => new { p, i }).OrderBy(x => x.p, Comparer<Pawn>.Create(sortBy.Compare)).ThenBy(x => x.i).Select(x => x.p).ToList();
                if (descending) pawns.Reverse();
                return pawns;
            }
        }

        public int ColumnWidth(PawnColumnWorker w) => Mathf.Clamp(w.GetOptimalWidth(this), w.GetMinWidth(this), w.GetMaxWidth(this));

        public int HeaderHeight => def.columns.Max(c => c.Worker.GetMinHeaderHeight(this));

        public void Draw()
        {
            const float rowHeight = 30f;
            float x = 0f, header = HeaderHeight;
            List<Pawn> pawns = Pawns;
            foreach (PawnColumnDef column in def.columns)
            {
                PawnColumnWorker worker = column.Worker;
                float width = ColumnWidth(worker);
                worker.DoHeader(new Rect(x, 0f, width, header), this);
                // Every row is drawn straight into the window, with no scroll view around the rows
                // as RimWorld's pawn table has.
                for (int i = 0; i < pawns.Count; i++) worker.DoCell(new Rect(x, header + i * rowHeight, width, rowHeight), pawns[i], this);
                x += width;
            }
        }
    }

    /// <summary>A main tab that shows a pawn table of the current map's colonists.</summary>
    public class MainTabWindow_PawnTable : Window
    {
        public readonly PawnTable table;

        public MainTabWindow_PawnTable(PawnTableDef def)
        {
            table = new PawnTable(def, () => Find.CurrentMap.mapPawns.FreeColonists);
            doCloseX = true;
        }

        public override Vector2 InitialSize => new Vector2(1000f, 600f);

        public override void DoWindowContents(Rect inRect) => table.Draw();
    }
}
