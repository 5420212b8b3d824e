/*
 * Spawns one or more creatures from a catalog entry on a grid in front of the player. Execute
 * validates the request, resolves the tame flag and level, and computes every slot position. It
 * refuses the whole batch if any slot would break the area creature limit, and only then
 * instantiates each creature and applies level and taming. The area check counts living non-player
 * creatures from loaded characters and from network records in nearby sectors, deduplicated by
 * object id. Exceptions are logged and become a SpawnFailed result.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using VisualItemSpawner.Catalog;
using VisualItemSpawner.Multiplayer;

namespace VisualItemSpawner.Spawning
{
    public sealed class CreatureSpawnService
    {
        private readonly CreatureCatalog m_catalog;

        public CreatureSpawnService(CreatureCatalog catalog)
        {
            m_catalog = catalog ?? throw new ArgumentNullException(nameof(catalog));
        }

        public int MaxQuantityPerRequest { get; set; } = VisProtocol.DefaultMaxQuantityPerRequest;
        public int MaxCreatureLevel { get; set; } = VisProtocol.DefaultMaxCreatureLevel;
        /// <summary>
        /// Zero or less turns off the area check in CheckAreaLimit.
        /// </summary>
        public int MaxCreaturesInArea { get; set; } = CreatureAreaLimit.DefaultMaximum;

        public SpawnResult Execute(SpawnRequest request, Vector3 playerPosition, Vector3 forward)
        {
            if (request == null)
            {
                return SpawnResult.Failure(SpawnStatus.SpawnFailed, "no request");
            }

            CreatureEntry entry = m_catalog.Find(request.PrefabId);
            if (entry == null)
            {
                return SpawnResult.Failure(SpawnStatus.UnknownPrefab, request.PrefabId);
            }

            // A configured maximum below 1 still allows single creatures; e.g. a maximum of 0
            // gives a ceiling of 1.
            int ceiling = MaxQuantityPerRequest < 1 ? 1 : MaxQuantityPerRequest;
            if (request.Quantity < 1 || request.Quantity > ceiling)
            {
                return SpawnResult.Failure(SpawnStatus.InvalidQuantity, "quantity out of range");
            }

            // The catalog entry and the prefab are looked up separately, and an entry without a
            // loadable prefab is reported as unknown.
            GameObject prefab = m_catalog.FindPrefab(request.PrefabId);
            if (prefab == null)
            {
                return SpawnResult.Failure(SpawnStatus.UnknownPrefab, request.PrefabId);
            }

            // A tame request is ignored for creatures whose catalog entry is not tameable.
            bool tamed = request.Tamed && entry.IsTameable;
            // The protocol clamp is applied first, then the result is capped by MaxCreatureLevel,
            // which counts as at least 1; e.g. a requested 5 that the clamp keeps at 5, with
            // MaxCreatureLevel 3, yields 3.
            int level = Math.Min(VisProtocol.ClampCreatureLevel(request.Level), MaxCreatureLevel < 1 ? 1 : MaxCreatureLevel);

            try
            {
                // All slots are computed before any creature exists, so the area check sees the
                // whole batch and nothing is spawned on refusal.
                Vector3[] slots = new Vector3[request.Quantity];
                for (int i = 0; i < slots.Length; i++)
                {
                    slots[i] = SlotPosition(playerPosition, forward, i);
                }

                string blocked = CheckAreaLimit(slots);
                if (blocked != null)
                {
                    return SpawnResult.Failure(SpawnStatus.NotPermitted, blocked);
                }

                int delivered = 0;
                for (int i = 0; i < request.Quantity; i++)
                {
                    Vector3 spot = slots[i];
                    GameObject creature = UnityEngine.Object.Instantiate(prefab, spot, Quaternion.identity);
                    // A null instance is skipped and not counted, so delivered can end below
                    // Quantity.
                    if (creature == null)
                    {
                        continue;
                    }

                    Character character = creature.GetComponent<Character>();
                    // Level 1 leaves the prefab's own level untouched.
                    if (character != null && level > 1)
                    {
                        character.SetLevel(level);
                    }

                    if (tamed)
                    {
                        // A creature without a Character component stays untamed but is still
                        // counted as delivered.
                        character?.SetTamed(true);
                    }

                    delivered++;
                }

                if (delivered <= 0)
                {
                    return SpawnResult.Failure(SpawnStatus.SpawnFailed, "no creature created");
                }

                string message = level > 1
                    ? (tamed ? $"spawned tamed level {level}" : $"spawned level {level}")
                    : (tamed ? "spawned tamed" : "spawned");
                return SpawnResult.Success(delivered, message);
            }
            catch (Exception exception)
            {
                UnityEngine.Debug.LogError(
                    $"[VisualItemSpawner] creature spawn failed for {request.PrefabId}: {exception}");
                return SpawnResult.Failure(SpawnStatus.SpawnFailed, exception.Message);
            }
        }

        /// <summary>
        /// Returns a refusal message, or null when every slot passes. For each slot it counts
        /// existing creatures within 50 m and batch slots within 50 m, so the limit holds around
        /// every new creature and not only around the first.
        /// </summary>
        private string CheckAreaLimit(Vector3[] slots)
        {
            if (MaxCreaturesInArea <= 0)
            {
                return null;
            }

            Vector3 center = slots[0];
            float reach = CreatureAreaLimit.Radius;
            foreach (Vector3 slot in slots)
            {
                // Reach grows so that one search around the first slot also covers 50 m around the
                // farthest slot; e.g. a slot 3.2 m away makes reach 53.2.
                reach = Mathf.Max(reach, Vector3.Distance(center, slot) + CreatureAreaLimit.Radius);
            }

            List<Vector3> creatures = CollectCreaturePositions(center, reach);
            foreach (Vector3 slot in slots)
            {
                int existing = 0;
                foreach (Vector3 creature in creatures)
                {
                    if (CreatureAreaLimit.IsWithinRadius(
                        creature.x - slot.x, creature.y - slot.y, creature.z - slot.z))
                    {
                        existing++;
                    }
                }

                int incoming = 0;
                foreach (Vector3 other in slots)
                {
                    // Each slot also matches itself, so incoming is at least 1.
                    Vector3 to = other - slot;
                    if (CreatureAreaLimit.IsWithinRadius(to.x, to.y, to.z))
                    {
                        incoming++;
                    }
                }

                if (!CreatureAreaLimit.Allows(existing, incoming, MaxCreaturesInArea))
                {
                    return $"Creature limit: {existing} already within 50m, {incoming} requested nearby; maximum {MaxCreaturesInArea}. Nothing spawned.";
                }
            }

            return null;
        }

        /// <summary>
        /// Gathers positions of living non-player creatures, first from every loaded Character,
        /// then from network records in sectors around center. Every loaded character's id goes
        /// into seen, including players and the dead, so its network record is never counted a
        /// second time.
        /// </summary>
        private static List<Vector3> CollectCreaturePositions(Vector3 center, float reach)
        {
            List<Vector3> positions = new List<Vector3>();
            HashSet<ZDOID> seen = new HashSet<ZDOID>();
            Character[] loaded = Character.GetAllCharacters();
            foreach (Character character in loaded)
            {
                if (character == null)
                {
                    continue;
                }

                ZNetView view = character.GetComponent<ZNetView>();
                ZDO zdo = view == null ? null : view.GetZDO();
                if (zdo != null)
                {
                    seen.Add(zdo.m_uid);
                }

                if (!character.IsPlayer() && !character.IsDead())
                {
                    positions.Add(character.transform.position);
                }
            }

            // Without these managers only loaded characters are counted.
            if (ZDOMan.instance == null || ZNetScene.instance == null || ZoneSystem.instance == null)
            {
                return positions;
            }

            List<ZDO> objects = new List<ZDO>();
            // Turns reach in metres into a sector radius by dividing by 64 and adding one; e.g.
            // reach 53.2 gives 1 + 1 = 2.
            int radius = Mathf.CeilToInt(reach / 64f) + 1;
            ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(center), new SimulationDistance(radius, 0, true), objects, null);

            foreach (ZDO zdo in objects)
            {
                if (zdo == null || seen.Contains(zdo.m_uid))
                {
                    continue;
                }

                GameObject prefab = ZNetScene.instance.GetPrefab(zdo.GetPrefab());
                // Only records whose prefab has a Character and no Player component count as
                // creatures.
                if (prefab == null || prefab.GetComponent<Character>() == null || prefab.GetComponent<Player>() != null)
                {
                    continue;
                }

                // A missing health value reads as float.MaxValue, so records without stored health
                // count as alive.
                if (zdo.GetFloat(ZDOVars.s_health, float.MaxValue) <= 0f)
                {
                    continue;
                }

                // Adding the id here also skips the same record if it appears again in the list.
                seen.Add(zdo.m_uid);
                positions.Add(zdo.GetPosition());
            }

            return positions;
        }

        private static Vector3 SlotPosition(Vector3 playerPosition, Vector3 forward, int index)
        {
            // Rows of three, starting a few metres in front of the caller's
            // horizontal facing direction.
            forward.y = 0f;
            // A vertical or zero facing falls back to world forward, so the cross product below is
            // not zero.
            if (forward.sqrMagnitude < 0.001f)
            {
                forward = Vector3.forward;
            }

            forward.Normalize();
            // right lies on the ground plane; indexes 0, 1 and 2 sit 1.6 m left, centred and 1.6 m
            // right, 3 m ahead, and index 4 sits centred 4.6 m ahead.
            Vector3 right = Vector3.Cross(Vector3.up, forward);
            return playerPosition + (forward * 3f)
                + (right * ((index % 3) - 1) * 1.6f)
                + (forward * (index / 3) * 1.6f);
        }
    }
}
