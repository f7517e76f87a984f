/*
 * Loads crafting and smelting recipes from a space-separated text file into static tables, then
 * matches a square crafting grid against them. Load must run before Match. It clears and rebuilds
 * both tables and skips any line whose result, count, size or ingredient keys do not resolve to
 * nonzero ids. Match tries recipes in file order and returns the first fit. Shaped recipes are
 * compared by the occupied bounding box, also mirrored, and shapeless ones by assigning each
 * occupied slot to a distinct ingredient. Consume then removes one item from every occupied slot.
 */
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace SteveSurvivor
{
    // receitas de crafting data-driven (recipes.txt): formadas, sem-forma e de fornalha
    public static class SteveCrafting
    {
        private class Recipe
        {
            public bool shaped;
            public short result; public int count;
            public int w, h;                    // formado: 3x3 máx (2x2 do inventário)
            public HashSet<short>[] cells;      // linha por linha; null = vazio
        }

        private static readonly List<Recipe> recipes = new List<Recipe>();
        public static readonly Dictionary<short, short> Smelt = new Dictionary<short, short>(); // entrada → resultado
        public static int Count => recipes.Count;

        public static void Load(string dir)
        {
            recipes.Clear(); Smelt.Clear();
            string file = Path.Combine(dir, "recipes.txt");
            if (!File.Exists(file)) return;
            foreach (var raw in File.ReadAllLines(file))
            {
                // Line layout is kind, result key and count, then width and height for shaped
                // recipes, then one token per cell, where '-' means empty and '|' separates
                // alternatives. Smelt lines keep inputs at p[3] and ignore p[2].
                var p = raw.Trim().Split(' ');
                if (p.Length < 4) continue;
                if (p[0] == "smelt")
                {
                    short smelted = McItems.Id(p[1]);
                    if (smelted == 0) continue;
                    // A later smelt line silently replaces an input's earlier result.
                    foreach (var key in p[3].Split('|')) { short inp = McItems.Id(key); if (inp != 0) Smelt[inp] = smelted; }
                    continue;
                }
                // Any kind other than "shaped" is treated as shapeless.
                var r = new Recipe { shaped = p[0] == "shaped", result = McItems.Id(p[1]) };
                if (r.result == 0 || !int.TryParse(p[2], out r.count)) continue;
                int at; var cs = new List<HashSet<short>>();
                if (r.shaped)
                {
                    if (p.Length < 5 || !int.TryParse(p[3], out r.w) || !int.TryParse(p[4], out r.h)) continue;
                    at = 5;
                }
                else at = 3;
                bool ok = true;
                for (int i = at; i < p.Length; i++)
                {
                    if (p[i] == "-") { cs.Add(null); continue; }
                    var set = new HashSet<short>();
                    foreach (var key in p[i].Split('|')) { short id = McItems.Id(key); if (id != 0) set.Add(id); }
                    // If every key in a cell is unknown, the whole recipe is dropped rather than
                    // the cell being treated as empty.
                    if (set.Count == 0) ok = false;
                    cs.Add(set);
                }
                if (!ok) continue;
                // A shaped line needs exactly w·h cell tokens, e.g. width 2 and height 3 need 6.
                if (r.shaped && cs.Count != r.w * r.h) continue;
                r.cells = cs.ToArray();
                recipes.Add(r);
            }
        }

        // grelha size×size (linhas de cima pra baixo); receitas formadas casam pela caixa ocupada
        // (também espelhadas), sem-forma em qualquer posição
        public static McStack Match(McStack[] grid, int size)
        {
            // Finds the bounding box of occupied slots. Items at (1,0) and (1,1) in a 3×3 grid
            // give x0 = 1, y0 = 0 and a 1×2 box.
            int x0 = size, y0 = size, x1 = -1, y1 = -1, filled = 0;
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                    if (!grid[y * size + x].Empty)
                    {
                        filled++;
                        x0 = Mathf.Min(x0, x); x1 = Mathf.Max(x1, x); y0 = Mathf.Min(y0, y); y1 = Mathf.Max(y1, y);
                    }
            if (filled == 0) return McStack.None;
            int bw = x1 - x0 + 1, bh = y1 - y0 + 1;
            foreach (var r in recipes)
            {
                if (r.shaped)
                {
                    // The recipe size must equal the box, so placement inside the grid does not
                    // matter, and recipes larger than the grid, such as 3×3 in the 2×2 inventory,
                    // are skipped.
                    if (r.w != bw || r.h != bh || r.w > size || r.h > size) continue;
                    if (!Fits(r, grid, size, x0, y0, false) && !Fits(r, grid, size, x0, y0, true)) continue;
                    return new McStack(r.result, r.count);
                }
                // Requires exactly one ingredient per occupied slot, so an extra or missing item
                // rejects the recipe.
                if (r.cells.Length != filled || !Shapeless(r, grid)) continue;
                return new McStack(r.result, r.count);
            }
            return McStack.None;
        }

        private static bool Fits(Recipe r, McStack[] grid, int size, int ox, int oy, bool mirror)
        {
            for (int y = 0; y < r.h; y++)
                for (int x = 0; x < r.w; x++)
                {
                    // When mirrored, each recipe row is read right to left against the grid's
                    // left-to-right slots.
                    var set = r.cells[y * r.w + (mirror ? r.w - 1 - x : x)];
                    var s = grid[(oy + y) * size + ox + x];
                    if (set == null) { if (!s.Empty) return false; }
                    else if (s.Empty || !set.Contains(s.id)) return false;
                }
            return true;
        }

        // cada ingrediente da receita num slot distinto, sobra no slot ou fora dela = sem receita
        private static bool Shapeless(Recipe r, McStack[] grid)
        {
            // Storing index + 1 lets 0 mean unassigned, because grid slot 0 is a valid index.
            var used = new int[r.cells.Length];   // slot da grelha + 1 que ocupa cada ingrediente; 0 = livre
            for (int g = 0; g < grid.Length; g++)
            {
                if (grid[g].Empty) continue;
                // A fresh seen array per slot lets each slot search for a new augmenting path
                // through the current assignment.
                if (!Place(r, grid, g, used, new bool[used.Length])) return false;
            }
            return true;
        }

        // o item vai a um ingrediente livre, ou a um ocupado cujo item possa mudar para outro
        private static bool Place(Recipe r, McStack[] grid, int g, int[] used, bool[] seen)
        {
            for (int i = 0; i < r.cells.Length; i++)
                if (!seen[i] && r.cells[i] != null && r.cells[i].Contains(grid[g].id))
                {
                    seen[i] = true;
                    // If the ingredient is taken, its current slot is moved to another ingredient.
                    // With cells {A|B} and {A}, slot A first takes cell 0; slot B then finds cell
                    // 0 taken, moves A to cell 1, and claims cell 0.
                    if (used[i] == 0 || Place(r, grid, used[i] - 1, used, seen)) { used[i] = g + 1; return true; }
                }
            return false;
        }

        public static void Consume(McStack[] grid)
        {
            // Takes exactly one from every occupied slot, whatever the recipe, and turns stacks
            // that reach zero into None.
            for (int i = 0; i < grid.Length; i++)
                if (!grid[i].Empty) { grid[i].count--; if (grid[i].count <= 0) grid[i] = McStack.None; }
        }
    }
}
