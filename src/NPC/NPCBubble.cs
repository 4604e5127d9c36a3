using System.Collections.Generic;
using Ancient.World;
using UnityEngine;
using UnityEngine.AI;

namespace Ancient.NPC
{
    // Tiered simulation: off-screen NPCs are facts ("where you are, what you do,
    // when") advanced in coarse chunks; near the player they materialise as walking
    // bodies on the NavMesh, and dematerialise when you move away.
    public class NPCBubble : MonoBehaviour
    {
        public float SpawnRadius = 45f;
        public float DespawnRadius = 60f;
        public int MaxBodies = 40;

        public NPCRegistry Registry;
        public LocationRegistry Locations;
        public Transform Player;
        public int[] TierCounts { get; } = new int[4];

        readonly Dictionary<int, NPCBody> _bodies = new Dictionary<int, NPCBody>();
        float _timer;
        readonly System.Random _rng = new System.Random(1234);

        public int BodyCount => _bodies.Count;
        public System.Collections.Generic.IEnumerable<NPCBody> Bodies => _bodies.Values;

        public NPCBody BodyOf(int id)
        {
            // The extra check catches a body destroyed elsewhere but still held in the map.
            return _bodies.TryGetValue(id, out var b) && b ? b : null;
        }

        public void Remove(int id) => Despawn(id);

        void Update()
        {
            if (Registry == null || Player == null)
            {
                return;
            }

            // Refresh runs about every 0.4 seconds rather than every frame, to keep the cost of
            // many records low.
            _timer -= Time.deltaTime;
            if (_timer > 0f)
            {
                return;
            }
            _timer = 0.4f;
            Refresh();
        }

        // The district of the location whose centre lies nearest to a point.
        string DistrictAt(Vector3 p)
        {
            WorldLocation nearest = null;
            float best = float.MaxValue;
            foreach (var loc in Locations.All)
            {
                float sq = (loc.Center - p).sqrMagnitude;
                if (sq < best)
                {
                    best = sq;
                    nearest = loc;
                }
            }
            return nearest?.District;
        }

        public void Refresh()
        {
            for (int i = 0; i < TierCounts.Length; i++)
            {
                TierCounts[i] = 0;
            }
            Vector3 pp = Player.position;
            string myDistrict = DistrictAt(pp);

            foreach (var r in Registry.All)
            {
                var loc = Locations.Get(r.CurrentLocation);
                // A record whose location is unknown cannot be placed, so any body is removed and
                // it drops to the farthest tier.
                if (loc == null)
                {
                    if (_bodies.ContainsKey(r.Id))
                    {
                        Despawn(r.Id);
                    }
                    r.Tier = SimTier.City;
                    TierCounts[(int)SimTier.City]++;
                    continue;
                }

                // A live body is measured where it stands; a record without one is measured from
                // its location's centre, less half the radius.
                Vector3 target = _bodies.TryGetValue(r.Id, out var b) && b ? b.transform.position : loc.Center;
                float d = Vector3.Distance(pp, target) - (b ? 0f : loc.Radius * 0.5f);

                // Despawning uses a wider radius than spawning so bodies near the boundary do not
                // blink in and out. Hired workers ignore the body cap.
                if (d < (b ? DespawnRadius : SpawnRadius) && (b || _bodies.Count < MaxBodies || r.EmployedAs != null))
                {
                    r.Tier = SimTier.Near;
                    if (!b)
                    {
                        Spawn(r, loc);
                    }
                    else if (b.TargetLocation != r.CurrentLocation)
                    {
                        // Only a change of location issues a new walk, so a refresh does not
                        // interrupt a body already heading there.
                        b.GoTo(r.CurrentLocation, loc.RandomPoint(_rng));
                    }
                }
                else
                {
                    // A body destroyed elsewhere still holds its entry, so the entry is what is
                    // checked; it would count against the body cap otherwise.
                    if (_bodies.ContainsKey(r.Id))
                    {
                        Despawn(r.Id);
                    }
                    // Distant records in the player's own district rank above the rest of the
                    // city.
                    r.Tier = loc.District == myDistrict ? SimTier.District : SimTier.City;
                }
                TierCounts[(int)r.Tier]++;
            }
        }

        void Spawn(NPCRecord r, WorldLocation loc)
        {
            Vector3 p = loc.RandomPoint(_rng);
            // If no mesh point lies within 6 units the raw point is used, and the agent may start
            // off the mesh.
            if (NavMesh.SamplePosition(p, out var hit, 6f, NavMesh.AllAreas))
            {
                p = hit.position;
            }

            var body = NPCBody.Create(r, p);
            body.transform.SetParent(transform, true);
            body.TargetLocation = r.CurrentLocation;
            body.Locations = Locations;
            _bodies[r.Id] = body;
        }

        void Despawn(int id)
        {
            if (_bodies.TryGetValue(id, out var b) && b)
            {
                Destroy(b.gameObject);
            }
            _bodies.Remove(id);
        }

        // Puts a body for the record at a chosen spot, replacing any it already had.
        public NPCBody Summon(NPCRecord r, Vector3 pos)
        {
            // Any existing body is destroyed first, so a record never has two bodies.
            Despawn(r.Id);
            if (NavMesh.SamplePosition(pos, out var hit, 8f, NavMesh.AllAreas))
            {
                pos = hit.position;
            }
            var body = NPCBody.Create(r, pos);
            body.transform.SetParent(transform, true);
            body.TargetLocation = r.CurrentLocation;
            body.Locations = Locations;
            _bodies[r.Id] = body;
            return body;
        }

        // Clears every body; the next refresh spawns them again from the registry.
        public void DespawnAll()
        {
            foreach (var b in _bodies.Values)
            {
                if (b)
                {
                    Destroy(b.gameObject);
                }
            }
            _bodies.Clear();
        }
    }
}
