using Ancient.Core;
using Ancient.Player;
using Ancient.Rendering;
using Ancient.Society;
using UnityEngine;
using UnityEngine.AI;

namespace Ancient.NPC
{
    // The walking, glancing, talking incarnation of a registry record.
    public class NPCBody : MonoBehaviour, IInteractable, IDarkInteractable
    {
        public NPCRecord Record;
        public string TargetLocation;
        public Ancient.World.LocationRegistry Locations;

        NavMeshAgent _agent;
        float _idle;
        int _talkCount;
        GameObject _sack;
        bool _loaded;
        float _pause;

        // Body assembly on the ink-figure idiom: robe capsule, head ball, one role detail.
        public static NPCBody Create(NPCRecord r, Vector3 pos)
        {
            var go = new GameObject("NPC " + r.Name);
            go.transform.position = pos;

            // Elders are scaled to 92% and women by a further 94%, so an old woman stands at about
            // 86%.
            float s = r.Age > 55 ? 0.92f : 1.0f;
            if (!r.Male)
            {
                s *= 0.94f;
            }

            // Torso
            var robe = GameObject.CreatePrimitive(PrimitiveType.Capsule);
            robe.name = "Robe";
            robe.transform.SetParent(go.transform, false);
            robe.transform.localPosition = new Vector3(0f, 0.75f * s, 0f);
            robe.transform.localScale = new Vector3(0.50f, 0.75f * s, 0.42f);
            robe.GetComponent<Renderer>().sharedMaterial = InkMaterials.Get(r.Robe, 0.35f);

            // Head
            var head = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            head.name = "Head";
            // Only the robe keeps a collider, so the interaction ray hits one shape per figure.
            Object.Destroy(head.GetComponent<Collider>());
            head.transform.SetParent(go.transform, false);
            head.transform.localPosition = new Vector3(0f, 1.62f * s, 0f);
            head.transform.localScale = Vector3.one * 0.24f;
            head.GetComponent<Renderer>().sharedMaterial = InkMaterials.Get(InkMaterials.Skin, 0.35f);

            // Role detail on the head
            var detail = GameObject.CreatePrimitive(
                r.Role == NpcRole.Farmer || r.Role == NpcRole.Porter ? PrimitiveType.Cylinder : PrimitiveType.Sphere);
            Object.Destroy(detail.GetComponent<Collider>());
            detail.transform.SetParent(go.transform, false);
            if (r.Role == NpcRole.Farmer || r.Role == NpcRole.Porter)
            {
                detail.transform.localPosition = new Vector3(0f, 1.74f * s, 0f);
                detail.transform.localScale = new Vector3(0.55f, 0.03f, 0.55f);
                detail.GetComponent<Renderer>().sharedMaterial = InkMaterials.Get(new Color(0.7f, 0.62f, 0.42f), 0.35f);
            }
            else
            {
                detail.transform.localPosition = new Vector3(0f, 1.75f * s, -0.02f);
                // Monks get a zero-scaled detail: the object exists but is never visible.
                detail.transform.localScale = Vector3.one * (r.Role == NpcRole.Monk ? 0f : 0.13f);
                detail.GetComponent<Renderer>().sharedMaterial = InkMaterials.Get(InkMaterials.Ink, 0.35f);
            }

            var body = go.AddComponent<NPCBody>();
            body.Record = r;
            body._agent = go.AddComponent<NavMeshAgent>();
            body._agent.speed = r.Age > 55 ? 0.9f : 1.3f;
            body._agent.radius = 0.3f;
            body._agent.height = 1.8f;
            body._agent.angularSpeed = 240f;
            return body;
        }

        public void GoTo(string locationId, Vector3 point)
        {
            TargetLocation = locationId;
            if (_agent && _agent.isOnNavMesh)
            {
                _agent.SetDestination(point);
            }
        }

        // A chase overrides the walk; the body resumes on its own once it is cleared.
        public Transform ChaseTarget;
        float _chaseTimer;

        // Following keeps the body a short distance behind its target.
        public Transform FollowTarget;

        void Update()
        {
            if (!_agent || !_agent.isOnNavMesh)
            {
                return;
            }
            if (ChaseTarget)
            {
                // Chase speed is above 3, which marks it for the reset to normal gait later.
                _agent.speed = 3.4f;
                if ((_chaseTimer -= Time.deltaTime) <= 0f)
                {
                    _chaseTimer = 0.3f;
                    _agent.SetDestination(ChaseTarget.position);
                }
                return;
            }

            if (FollowTarget)
            {
                Vector3 d = FollowTarget.position - transform.position;
                float dist = d.magnitude;
                // Follow speed stays below 3 when close, so the gait reset only follows a fast
                // catch-up.
                _agent.speed = dist > 8f ? 3.6f : 1.8f;
                if ((_chaseTimer -= Time.deltaTime) <= 0f)
                {
                    _chaseTimer = 0.35f;
                    if (dist > 2.6f)
                    {
                        // Aims 1.8 units short of the target and stops repathing inside 2.6 units,
                        // so the follower never bumps into the leader.
                        _agent.SetDestination(FollowTarget.position - d.normalized * 1.8f);
                    }
                    else
                    {
                        _agent.ResetPath();
                    }
                }
                return;
            }

            // Back from a chase or a follow: return to the ordinary gait.
            if (_agent.speed > 3f)
            {
                _agent.speed = Record.Age > 55 ? 0.9f : 1.3f;
            }

            if (Haul())
            {
                return;
            }
            // Time off the haul is no wedge: the clock starts again when he is back at it.
            _lastProgress = -1f;
            if (_sack && _sack.activeSelf)
            {
                _sack.SetActive(false);
            }

            // Wandering waits until the current walk is done, then idles 4 to 14 seconds before
            // picking a new point.
            if (_agent.pathPending || _agent.remainingDistance > 0.3f)
            {
                return;
            }
            _idle -= Time.deltaTime;
            if (_idle > 0f)
            {
                return;
            }
            _idle = Random.Range(4f, 14f);

            var loc = Locations?.Get(TargetLocation);
            if (loc != null)
            {
                // The offset is flattened to the centre's height before sampling, since the sphere
                // offset can be vertical.
                Vector3 p = loc.Center + Random.insideUnitSphere * loc.Radius;
                p.y = loc.Center.y;
                if (NavMesh.SamplePosition(p, out var hit, 3f, NavMesh.AllAreas))
                {
                    _agent.SetDestination(hit.position);
                }
            }
        }

        // Last resort when the haul stops moving: warp onto the mesh at the current goal.
        void Unstick()
        {
            if (NavMesh.SamplePosition(_loaded ? TallyDeskPos : SackPilePos, out var hit, 4f, NavMesh.AllAreas))
            {
                _agent.Warp(hit.position);
                _agent.ResetPath();
            }
        }

        // ── The porter at work ───────────────────────────────────────────────────
        // A porter hired for the docks walks between the sack pile and the tally desk,
        // picking up a sack at one and delivering it at the other.

        public bool Hauling => Record.EmployedAs == "porter" && TargetLocation == "docks";
        public bool CarryingSack => _sack && _sack.activeSelf;

        // Drives the hauling loop; returns true while it has charge of the agent.
        bool Haul()
        {
            if (!Hauling)
            {
                return false;
            }
            var gm = GameManager.Instance;
            // With no game manager or clock, noon is assumed, so hauling still runs.
            int hour = gm != null && gm.Clock != null ? gm.Clock.Hour : 12;
            // Work runs from six to eighteen; with no dock work left, an empty-handed
            // porter stops.
            if (hour < Balance.WorkStartHour || hour >= Balance.WorkEndHour || gm != null && gm.Estate != null
                && !gm.Estate.DockWorkLeft(gm.Clock.DayIndex) && !_loaded)
            {
                return false;
            }
            // Not on duty today: no carrying.
            if (gm != null && gm.Clock != null && !gm.PorterOnDuty(Record.Id, gm.Clock.DayIndex))
            {
                return false;
            }
            if (_lastProgress < 0f)
            {
                _lastProgress = Time.time;
            }
            // No progress for 75 seconds means the porter is wedged.
            if (Time.time - _lastProgress > 75f)
            {
                _lastProgress = Time.time;
                Unstick();
                return true;
            }
            // Let a requested path be worked out before measuring the gap.
            if (_agent.pathPending)
            {
                return true;
            }
            // Within 0.6 units counts as arrived for the agent; the 2-unit check below decides
            // pickup or delivery.
            if (_agent.hasPath && _agent.remainingDistance > 0.6f)
            {
                return true;
            }
            if (_pause > 0f)
            {
                _pause -= Time.deltaTime;
                return true;
            }

            // Arrival is judged on where he stands, with one tolerance for both ends.
            Vector3 pos = transform.position;
            // A squared distance under 4 means within 2 units.
            if (!_loaded && (pos - SackPilePos).sqrMagnitude < 4f)
            {
                SetSack(true);
                _pause = 1.2f;
                _lastProgress = Time.time;
            }
            else if (_loaded && (pos - TallyDeskPos).sqrMagnitude < 4f)
            {
                SetSack(false);
                _pause = 1.5f;
                _lastProgress = Time.time;
                gm?.PorterDelivered(Record.Id);
            }

            // The destination is set again every decision frame, so an agent that lost its path is
            // sent back on its way.
            if (NavMesh.SamplePosition(_loaded ? TallyDeskPos : SackPilePos,
                    out var hit, 3f, NavMesh.AllAreas))
            {
                _agent.SetDestination(hit.position);
            }
            // A sack on the shoulder is slower going; skill sets the pace either way.
            float skill = gm?.Estate?.WorkerFor(Record.Id)?.Skill ?? 0.5f;
            _agent.speed = _loaded ? Balance.PorterLoadedSpeed(skill) : Balance.PorterEmptySpeed(skill);
            return true;
        }

        void SetSack(bool on)
        {
            _loaded = on;
            if (!_sack)
            {
                // Built on first carry and parented to the body, so it rides him.
                _sack = GameObject.CreatePrimitive(PrimitiveType.Cube);
                _sack.name = "Carried Sack";
                Object.Destroy(_sack.GetComponent<Collider>());
                _sack.transform.SetParent(transform, false);
                _sack.transform.localPosition = new Vector3(0.12f, 1.5f, -0.05f);
                _sack.transform.localRotation = Quaternion.Euler(0f, 0f, 12f);
                _sack.transform.localScale = new Vector3(0.55f, 0.38f, 0.75f);
                _sack.GetComponent<Renderer>().sharedMaterial =
                    InkMaterials.Get(new Color(0.78f, 0.70f, 0.52f), 0.35f);
            }
            _sack.SetActive(on);
        }

        public string Prompt(GameManager gm)
        {
            // Hired workers are shown by their job, everyone else by the title of their role.
            string tag = Record.EmployedAs != null
                ? "your " + Record.EmployedAs + (CarryingSack ? ", carrying a sack" : "")
                : Record.Title;
            var social = gm.Social;
            string feel = social != null && social.Knows(Record.Id)
                ? " · " + SocialWeb.Attitude(social.MindOf(Record.Id).Affinity) : "";
            return $"E: Talk to {Record.Name} ({tag}){feel}" + (Record.EmployedAs != null ? " · 'Give orders' inside" : "");
        }

        public string DarkPrompt(GameManager gm) => gm.Law != null ? gm.Law.DarkPromptFor(this) : null;

        public void DarkInteract(GameManager gm) => gm.Law?.OpenDarkMenu(this);

        public void Interact(GameManager gm)
        {
            if (_agent && _agent.isOnNavMesh)
            {
                _agent.ResetPath();
            }
            // A six-second idle keeps the body standing still while the conversation starts.
            _idle = 6f;
            // Face the player
            Vector3 toP = gm.PlayerTransform.position - transform.position;
            toP.y = 0f;
            if (toP.sqrMagnitude > 0.01f)
            {
                transform.rotation = Quaternion.LookRotation(toP);
            }
            _talkCount++;
            gm.Talk.Begin(Record);
        }

        float _lastProgress = -1f;

        // The two ends of the haul: the sack pile and the tally desk.
        static readonly Vector3 SackPilePos = new Vector3(-11.5f, 0.2f, 41.2f);
        static readonly Vector3 TallyDeskPos = new Vector3(4.6f, 0f, 33f);
    }
}
