/*
 * Holds the gameplay settings and the message record that pass between peers. Gameplay keeps buff
 * and bed-offset values. Normalize clamps each value into a fixed range in place and replaces NaN
 * or infinity with its default. Packet carries ids, a position, seat counts, world state, settings
 * and the reward numbers that RewardService reads.
 */
using System;
using System.Collections.Generic;
namespace WhySleepAlone.Network
{
    public sealed class Gameplay
    {
        public bool Enabled = true, Buff = true;
        public string AdditionalDoubleBeds = "";
        public float Duration = 3600, Health = 1.1f, Stamina = 1.1f, Eitr = 1.1f;
        public float SleepAX = -0.45f, SleepAY, SleepAZ;
        public float SleepBX = 0.45f, SleepBY, SleepBZ;
        public float SpawnAX = -0.65f, SpawnAY = 0.3f, SpawnAZ;
        public float SpawnBX = 0.65f, SpawnBY = 0.3f, SpawnBZ;

        /// <summary>
        /// Mutates this instance and returns it, so a caller can normalize and use the settings in
        /// one expression.
        /// </summary>
        public Gameplay Normalize()
        {
            Duration = Safe(Duration, 1, 86400, 3600);
            Health = Safe(Health, 1, 10, 1.1f);
            Stamina = Safe(Stamina, 1, 10, 1.1f);
            Eitr = Safe(Eitr, 1, 10, 1.1f);
            SleepAX = Safe(SleepAX, -2, 2, -0.45f); SleepAY = Safe(SleepAY,-2,2,0); SleepAZ=Safe(SleepAZ,-2,2,0);
            SleepBX = Safe(SleepBX, -2, 2, .45f); SleepBY = Safe(SleepBY,-2,2,0); SleepBZ=Safe(SleepBZ,-2,2,0);
            SpawnAX = Safe(SpawnAX, -3, 3, -.65f); SpawnAY = Safe(SpawnAY,-3,3,.3f); SpawnAZ=Safe(SpawnAZ,-3,3,0);
            SpawnBX = Safe(SpawnBX, -3, 3, .65f); SpawnBY = Safe(SpawnBY,-3,3,.3f); SpawnBZ=Safe(SpawnBZ,-3,3,0);
            // Pulls the two sleep points apart when they are closer than 0.3 units (0.09 squared).
            // For example, SleepAX 0.1 and SleepBX 0.2 with all other values 0 give 0.01, so X is
            // reset to -0.45/0.45. Y and Z keep their clamped values.
            if (Squared(SleepAX - SleepBX, SleepAY - SleepBY, SleepAZ - SleepBZ) < .09f) { SleepAX = -.45f; SleepBX = .45f; }
            if (Squared(SpawnAX - SpawnBX, SpawnAY - SpawnBY, SpawnAZ - SpawnBZ) < .09f) { SpawnAX = -.65f; SpawnBX = .65f; }
            return this;
        }
        static float Squared(float x, float y, float z) { return x*x+y*y+z*z; }
        /// <summary>
        /// A non-finite value takes the fallback, and every fallback passed lies inside its range.
        /// Finite values are clamped: Health 25 becomes 10 and Health 0.5 becomes 1.
        /// </summary>
        static float Safe(float value, float min, float max, float fallback)
        {
            return float.IsNaN(value) || float.IsInfinity(value) ? fallback : Math.Max(min, Math.Min(max, value));
        }
    }
    public sealed class SeatCount { public string Bed = ""; public int Count; }
    public sealed class Packet
    {
        public int Protocol = 1;
        public string Kind = "";
        public long World, Request, User;
        public string Action = "", Message = "", Token = "";
        /// <summary>
        /// Remaining, Health, Stamina and Eitr are the reward ttl and multipliers. RewardService
        /// queues a packet only when Remaining is in (0, 86401] and Token is non-empty.
        /// </summary>
        public uint Id;
        public float X, Y, Z;
        public List<SeatCount> Seats = new List<SeatCount>();
        public Model.WorldData State;
        public Gameplay Settings;
        public float Remaining, Health, Stamina, Eitr;
    }
}
