/*
 * Draws one estate field and routes the player's work on it. BuildRows creates a fixed grid of
 * clumps once. Update then reads the field's plot from the estate twice a second, hiding the crop
 * while fallow and setting every clump's height and shared material from the stage and growth
 * fraction. Prompt and Interact branch on the same tenure and stage: a field not held opens the
 * lease menu, and each stage calls the matching estate action, with energy checks and time passing
 * for tending and harvesting.
 */
using System;
using System.Collections.Generic;
using Ancient.Core;
using Ancient.Player;
using UnityEngine;
using UnityEngine.Rendering;
using Ancient.Rendering;
using Ancient.UI;
using Mathf = UnityEngine.Mathf;
using Quaternion = UnityEngine.Quaternion;
using Vector3 = UnityEngine.Vector3;

namespace Ancient.Economy
{
    /// <summary>One of the estate's rice fields. Rows of little rice clumps that
    /// visibly grow: green while growing, gold when ripe, brown withered stalks
    /// in a failed season, hidden while fallow. Leasing or buying a field goes
    /// through a menu.</summary>
    public class PaddyField : MonoBehaviour, IInteractable
    {
        /// <summary>
        /// The plot index is looked up in the estate on each use. No plot means no prompt, no
        /// action and no visual update.
        /// </summary>
        public int Index;
        public Transform CropRoot;
        public Renderer Flag;

        private readonly List<Transform> _rows = new List<Transform>();
        private float _timer;

        private static readonly Color Young = new Color(0.48f, 0.62f, 0.36f);
        private static readonly Color Ripe = new Color(0.82f, 0.68f, 0.32f);
        private static readonly Color Dead = new Color(0.50f, 0.42f, 0.32f);

        /// <summary>
        /// Makes 9 rows of 14 clumps, 126 in all, with a margin of 1 on each side. A width of 30
        /// puts columns from -14 to 14, about 2.15 apart. Each call adds another full set to _rows,
        /// and CropRoot must be assigned first.
        /// </summary>
        public void BuildRows(float width, float depth)
        {
            for (var r = 0; r < 9; r++)
                for (var c = 0; c < 14; c++)
                {
                    var clump = GameObject.CreatePrimitive(PrimitiveType.Cube);
                    DestroyImmediate(clump.GetComponent<Collider>());
                    clump.name = "Rice Clump";
                    clump.transform.SetParent(CropRoot, false);
                    float x = -width / 2 + 1f + c * (width - 2f) / 13;
                    float z = -depth / 2 + 1f + r * (depth - 2f) / 8;
                    clump.transform.localPosition = new Vector3(x, 0f, z);
                    // A fixed yaw per cell, from 0 to 89 degrees, so the rows look irregular but
                    // come out identical on every build.
                    clump.transform.localRotation =
                        Quaternion.Euler(0f, (r * 37 + c * 53) % 90, 0f);
                    clump.transform.localScale = new Vector3(0.38f, 0.10f, 0.38f);
                    _rows.Add(clump.transform);
                }
        }

        private FieldPlot Plot(GameManager gm) => gm.Estate?.Plot(Index);

        private void Update()
        {
            _timer -= Time.deltaTime;
            if (_timer > 0f) return;
            _timer = 0.5f;
            var gm = GameManager.Instance;
            var plot = gm ? Plot(gm) : null;
            if (plot == null) return;
            bool showCrop = plot.Stage != CropStage.Fallow;
            CropRoot.gameObject.SetActive(showCrop);
            // The flag marks a field the player leases or owns, even while it lies fallow.
            if (Flag) Flag.enabled = plot.Tenure != Tenure.None;
            if (!showCrop) return;

            // Height and colour follow the grow stage; rebuilding per frame would be
            // wasteful, so the materials and the uniform scale are refreshed half-
            // second at a time.
            float height;
            switch (plot.Stage)
            {
                case CropStage.Ripe: height = 0.75f; break;
                case CropStage.Withered: height = 0.20f; break;
                // Growing clumps climb from 0.12 to 0.70 high; at a growth fraction of 0.5 they
                // stand 0.41 high.
                default: height = Mathf.Lerp(0.12f, 0.70f, plot.GrowthFraction); break;
            }
            // Growing clumps only go 40% of the way to the ripe gold, so the jump to full gold
            // marks ripeness.
            Color c = plot.Stage == CropStage.Ripe ? Ripe
                    : plot.Stage == CropStage.Withered ? Dead
                    : Color.Lerp(Young, Color.Lerp(Young, Ripe, 0.4f),
                                 plot.GrowthFraction);
            var mat = InkMaterials.Get(c, 0.5f);
            foreach (var t in _rows)
            {
                var s = t.localScale; s.y = height; t.localScale = s;
                // A cube is centred on its position, so raising it by half its height keeps its
                // base on the ground.
                var lp = t.localPosition; lp.y = height / 2; t.localPosition = lp;
                var r = t.GetComponent<Renderer>();
                // The reference check avoids reassigning an unchanged material every half second.
                if (r.sharedMaterial != mat) r.sharedMaterial = mat;
            }
        }

        public string Prompt(GameManager gm)
        {
            var plot = Plot(gm);
            if (plot == null) return null;
            if (plot.Tenure == Tenure.None)
                return $"E: {plot.Name} (owned by {plot.Landlord}): lease or buy";
            switch (plot.Stage)
            {
                case CropStage.Fallow:
                    return Estate.PlantingSeason(gm.Clock.Season)
                        ? $"E: Plant rice seedlings in {plot.Name} " +
                          "(8 wen)"
                        : $"{plot.Name}: fallow until spring";
                case CropStage.Growing:
                    string day = $"day {plot.DaysGrown}/" +
                                 "24";
                    return plot.TendedToday
                        ? $"{plot.Name}: growing, {day} (tended today)"
                        : $"E: Tend {plot.Name} (1 hour) · {day}";
                case CropStage.Ripe:
                    return $"E: Harvest {plot.Name} (~{plot.ExpectedYield} dan, 2 hours)";
                default:
                    return $"E: Clear the withered stalks in {plot.Name}";
            }
        }

        public void Interact(GameManager gm)
        {
            var plot = Plot(gm);
            var est = gm.Estate;
            if (plot == null) return;
            // Any work on a field is refused while a porter's sack is on the shoulder.
            if (gm.CarryingSack) { gm.Toast("Put the sack down first."); return; }
            int today = gm.Clock.DayIndex;

            if (plot.Tenure == Tenure.None)
            {
                gm.OpenMenu(() => GrowMenus.Plot(gm, plot));
                return;
            }
            switch (plot.Stage)
            {
                case CropStage.Fallow:
                    gm.Toast(est.Plant(plot, gm.Wallet, today, gm.Clock.Season), 6f);
                    break;
                case CropStage.Growing:
                    // Tending is allowed once per day and needs energy. Tend runs before PassTime
                    // spends the hour and the energy.
                    if (plot.TendedToday) { gm.Toast("You've already tended this field today."); break; }
                    if (gm.Needs.Energy < Balance.TendEnergy) { gm.Toast("You're too tired to work the field."); break; }
                    gm.Toast(est.Tend(plot));
                    gm.PassTime(Balance.TendMinutes, Balance.TendEnergy);
                    break;
                case CropStage.Ripe:
                    if (gm.Needs.Energy < Balance.HarvestEnergy) { gm.Toast("You're too tired to harvest."); break; }
                    gm.Toast(est.Harvest(plot, today, out _) +
                             $" You now have {est.Goods.Rice} dan in store.", 6f);
                    gm.PassTime(Balance.HarvestMinutes, Balance.HarvestEnergy);
                    break;
                default:
                    // Withered stalks are cleared through Harvest, with no energy check and no
                    // time passing.
                    gm.Toast(est.Harvest(plot, today, out _));
                    break;
            }
        }
    }
}
