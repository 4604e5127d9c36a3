/*
 * Shows one property's state in the scene and opens its menu. Every half second, Update looks the
 * property up by id and toggles three pieces: the sale slip while nobody holds it, the cottage
 * once built, and the scaffold while under construction. It also scales the scaffold walls by
 * build progress. Prompt returns null for an unknown id, so nothing is offered.
 */
using System;
using Ancient.Core;
using Ancient.Player;
using Ancient.UI;
using UnityEngine;
using Mathf = UnityEngine.Mathf;
using Vector3 = UnityEngine.Vector3;

namespace Ancient.Economy
{
    /// <summary>One posted piece of property, for sale or for rent. Toggles its
    /// slip, build scaffolding, and finished building by its own state; buying,
    /// leasing or building goes through a menu.</summary>
    public class PropertyBoard : MonoBehaviour, IInteractable
    {
        public string PropertyId;
        public GameObject ForSaleSlip;
        public GameObject Scaffold;
        public Transform ScaffoldWalls;
        public GameObject Cottage;
        private float _timer;

        private Property Prop(GameManager gm) => gm.Estate?.Prop(PropertyId);

        private void Update()
        {
            _timer -= Time.deltaTime;
            if (_timer > 0f) return;
            _timer = 0.5f;
            var gm = GameManager.Instance;
            var p = gm ? Prop(gm) : null;
            if (p == null) return;
            if (ForSaleSlip) ForSaleSlip.SetActive(p.Tenure == Tenure.None);
            if (Cottage) Cottage.SetActive(p.Built);
            if (Scaffold)
            {
                Scaffold.SetActive(p.UnderConstruction);
                if (ScaffoldWalls)
                {
                    // The walls rise as BuildProgress climbs: thin at first.
                    float f = Mathf.Max(0.05f, p.BuildProgress / Balance.CottageWork);
                    // Progress 0 still shows a 0.05 stub. Half of Balance.CottageWork gives 0.5
                    // height, and the full amount gives full height.
                    ScaffoldWalls.localScale = new Vector3(1f, f, 1f);
                }
            }
        }

        public string Prompt(GameManager gm)
        {
            var p = Prop(gm);
            if (p == null) return null;
            if (p.Tenure == Tenure.None)
                return $"E: {p.Name} ({p.KindLabel}): for " +
                       $"{(p.CanLease ? "rent or " : "")}sale";
            if (p.UnderConstruction)
                return $"E: {p.Name}: building site, {Estate.BuildPercent(p)}% done";
            return $"E: {p.Name} (yours: {p.Use.ToString().ToLower()})";
        }

        public void Interact(GameManager gm)
        {
            var p = Prop(gm);
            // The menu opens in every state, whether for sale, building or owned, and the menu
            // decides what to offer.
            if (p != null) gm.OpenMenu(() => GrowMenus.Property(gm, p));
        }
    }
}
