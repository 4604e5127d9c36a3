/*
 * Describes named circular areas of the world and keeps them in a lookup by id. Each WorldLocation
 * can pick random spots inside its circle on the ground plane. LocationRegistry stores the
 * locations and answers null or false for ids that are null or unknown.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Ancient.World
{
    public class WorldLocation
    {
        public string Id;
        public string Name;
        public string District;
        public Vector3 Center;
        public float Radius;

        public WorldLocation(string id, string name, string district, Vector3 center, float radius)
        {
            Id = id;
            Name = name;
            District = district;
            Center = center;
            Radius = radius;
        }

        public Vector3 RandomPoint(System.Random rng)
        {
            float a = (float)(rng.NextDouble() * Mathf.PI * 2);
            // Taking the square root of a uniform sample spreads points evenly over the disc's
            // area instead of bunching them at the centre: radius 10 and a sample of 0.25 give r =
            // 5.
            float r = Radius * Mathf.Sqrt((float)rng.NextDouble());
            // Only X and Z are offset, so the point keeps Center's height.
            return Center + new Vector3(Mathf.Cos(a) * r, 0, Mathf.Sin(a) * r);
        }
    }

    public class LocationRegistry
    {
        private readonly Dictionary<string, WorldLocation> _byId = new Dictionary<string, WorldLocation>();
        public IEnumerable<WorldLocation> All => _byId.Values;

        /// <summary>
        /// Adding a location whose id is already stored replaces the earlier entry.
        /// </summary>
        public void Add(WorldLocation loc) { _byId[loc.Id] = loc; }

        public WorldLocation Get(string id)
        {
            return id != null && _byId.TryGetValue(id, out var l) ? l : null;
        }

        public bool Has(string id)
        {
            return id != null && _byId.ContainsKey(id);
        }
    }
}
