using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;
using Maxine.Extensions.Mathematics;
using NFMWorld.DriverInterface;
using NFMWorldLibrary;
using NFMWorldLibrary.Backend;
using static NFMWorld.DriverInterface.DriverInterface;

namespace NFMWorld.Gamemode.Rocket;

/// <summary>
/// Client-side visual and audio effects for the Rocket mode. Owns every sound
/// the mode creates: the boost flame emitter attached to the car and the one-shot
/// jump instances. Nothing here touches physics.
/// </summary>
public sealed class RocketFx : IDisposable
{
    /// <summary>
    /// Ring size for exhaust puffs per car; when DustCursor wraps, it overwrites that slot whether
    /// or not the puff is still live.
    /// </summary>
    private const int PuffCapacity = 32;
    private const int PuffLifeStages = 8;
    private const int PuffVertices = 8;

    /// <summary>Per-car flame state owned by this system.</summary>
    private sealed class CarVisualState
    {
        public int DustCursor;
        public float BurstX, BurstZ;
        public int BurstStage;
        public bool Boosting;
        public ISoundClip BoostSoundInstance;
        public float[] DustX = new float[PuffCapacity], DustY = new float[PuffCapacity], DustZ = new float[PuffCapacity];
        public int[] DustStage = new int[PuffCapacity];
        public float[] DustScx = new float[PuffCapacity], DustScz = new float[PuffCapacity];
        /// <summary>8 radial vertices per puff, indexed by particle and vertex.</summary>
        public float[,] DustMag = new float[PuffCapacity, PuffVertices];
        /// <summary>
        /// AppendFan reads exactly eight radii, so this length and DustMag's second dimension must
        /// stay eight.
        /// </summary>
        public float[] BurstMag = new float[PuffVertices];
    }

    private readonly List<BackendCar> _cars;
    private readonly CarVisualState[] _states;
    private readonly ISoundClip _boostLoop;
    private readonly ISoundClip _jumpSound;
    private readonly List<ISoundClip> _jumpInstances = [];

    public RocketFx(IEnumerable<BackendCar> cars)
    {
        // Snapshot of the cars; index i here always pairs with _states[i].
        _cars = cars.ToList();
        _states = new CarVisualState[_cars.Count];
        for (var i = 0; i < _cars.Count; i++)
            _states[i] = new CarVisualState();
        _boostLoop = DriverInterface.DriverInterface.IBackend.Backend.GetSound(@"data/gamemodes/nfmm/rocket/sound/rocket_boost.wav");
        _jumpSound = DriverInterface.DriverInterface.IBackend.Backend.GetSound(@"data/gamemodes/nfmm/rocket/sound/rocket_jump.wav");
    }

    /// <summary>
    /// Advance the flame animation simulation by one game tick with this tick's
    /// per-car boost state: starts/stops the flame sound and spawns/fades the
    /// exhaust dust. No drawing happens here.
    /// </summary>
    public void GameTick(IReadOnlyList<bool> boosting)
    {
        for (var index = 0; index < _states.Length; index++)
        {
            var state = _states[index];
            var car = _cars[index];
            // A car that left the race keeps its sound instance, stopped, until Dispose releases
            // it.
            if (car.HasLeftRace)
            {
                state.Boosting = false;
                state.BoostSoundInstance?.Stop();
                continue;
            }

            // A boosting list shorter than the car list counts the missing cars as not boosting.
            var boost = index < boosting.Count && boosting[index];
            if (boost && !state.Boosting)
            {
                state.Boosting = true;
                // Any active instance is stopped before it is disposed.
                state.BoostSoundInstance?.Stop();
                state.BoostSoundInstance?.Dispose();
                // If the clip failed to load, this stays null and every later call on it is
                // skipped.
                state.BoostSoundInstance = _boostLoop?.CreateSpatialInstance(loop: true);
                state.BoostSoundInstance?.SetPosition(CarCenter(car));
                state.BoostSoundInstance?.Loop();
            }
            else if (!boost && state.Boosting)
            {
                state.Boosting = false;
                state.BoostSoundInstance?.Stop();
            }

            // Updated every tick so the looping sound follows the car.
            state.BoostSoundInstance?.SetPosition(CarCenter(car));
            EmitDust(car, state, boost);
            StepDust(state);
            // Burst stage 0 is the dormant rest state, so the counter skips it.
            if (state.BurstStage > 0 && state.BurstStage < PuffLifeStages)
                state.BurstStage++;
            else if (state.BurstStage >= PuffLifeStages)
                state.BurstStage = 0;
        }
    }

    /// <summary>One-shot jump sound and ground burst for a car; the instance is reaped on render.</summary>
    public void PlayJump(BackendCar car)
    {
        var state = FindState(car);
        if (state != null)
        {
            state.BurstX = (float)car.Position.X;
            state.BurstZ = (float)car.Position.Z;
            // Restarts the burst from stage 1 even if one is already playing.
            state.BurstStage = 1;
            // Per-vertex radii are frozen at emission so the burst keeps its shape.
            for (var v = 0; v < PuffVertices; v++)
                state.BurstMag[v] = 15f + Random.Shared.NextSingle() * 15f;
        }
        // Plays even when the car has no state here; only the ground burst is skipped then.
        var instance = _jumpSound?.CreateSpatialInstance(loop: false);
        if (instance == null) return;
        instance.SetPosition(CarCenter(car));
        instance.Play();
        _jumpInstances.Add(instance);
    }

    /// <summary>
    /// Matches by reference, not equality, because a car's slot is its position in _cars.
    /// </summary>
    private CarVisualState FindState(BackendCar car)
    {
        for (var i = 0; i < _cars.Count; i++)
            if (ReferenceEquals(_cars[i], car)) return _states[i];
        return null;
    }

    private static Vector3 CarCenter(BackendCar car) => new((float)car.Position.X, (float)car.Position.Y + 20f, (float)car.Position.Z);

    /// <summary>
    /// Spawn this tick's exhaust puff from each rear wheel while the car boosts.
    /// </summary>
    private static void EmitDust(BackendCar car, CarVisualState state, bool boosting)
    {
        // Only wheels 2 and 3 emit, two puffs per tick; cars with fewer than four wheels emit
        // nothing.
        if (!boosting || car.Wheels.Count < 4) return;
        for (var wheel = 2; wheel < 4; wheel++)
        {
            var slot = state.DustCursor;
            state.DustCursor = (state.DustCursor + 1) % PuffCapacity;
            var offset = car.CarPhysics.ModelOffsetToWorld(car.Wheels[wheel].Position);
            state.DustX[slot] = (float)car.Position.X + (float)offset.X;
            state.DustZ[slot] = (float)car.Position.Z + (float)offset.Z;
            // Math.Min keeps the puff from lying beyond World.Ground.
            state.DustY[slot] = Math.Min((float)car.Position.Y + (float)offset.Y, (float)World.Ground);
            state.DustStage[slot] = 1;
            // Exhaust drifts backward along the car's axis.
            var noseDir = (Vector3)car.CarPhysics.NoseDirection;
            state.DustScx[slot] = -noseDir.X * 0.6f;
            state.DustScz[slot] = -noseDir.Z * 0.6f;
            // Rough edge: each radius wobbles independently at emission.
            for (var v = 0; v < PuffVertices; v++)
                state.DustMag[slot, v] = 1.5f + Random.Shared.NextSingle() * 50f;
        }
    }

    /// <summary>
    /// Advance every live puff one stage and grow its radial profile.
    /// </summary>
    private static void StepDust(CarVisualState state)
    {
        for (var slot = 0; slot < PuffCapacity; slot++)
        {
            if (state.DustStage[slot] == 0) continue;
            // Smooth the ring with a wrap-around 1-2-1 blur.
            for (var v = 0; v < PuffVertices; v++)
            {
                var prev = v == 0 ? 7 : v - 1;
                var next = v == 7 ? 0 : v + 1;
                // Net weights are 1/4 prev, 1/2 self, 1/4 next. The pass is in place, so prev is
                // already smoothed, and vertex 7 reads the new vertex 0.
                state.DustMag[slot, v] = (state.DustMag[slot, prev] + state.DustMag[slot, next]) / 2 + state.DustMag[slot, v];
                state.DustMag[slot, v] /= 2;
            }
            // Drift slows with age: stage 1 moves half of DustScx, stage 7 one eighth.
            state.DustX[slot] += state.DustScx[slot] / (state.DustStage[slot] + 1);
            state.DustZ[slot] += state.DustScz[slot] / (state.DustStage[slot] + 1);

            // Add growth while keeping the outer edge rough (the last vertex copies its neighbour).
            for (var v = 0; v < 7; v++)
                state.DustMag[slot, v] += 0.4f + Random.Shared.NextSingle() * 1.2f;
            state.DustMag[slot, 7] = state.DustMag[slot, 6];

            // The puff is drawn for stages 1 to 8 and cleared on the step after it reaches 8.
            if (state.DustStage[slot] >= PuffLifeStages)
                state.DustStage[slot] = 0; // faded out
            else
                state.DustStage[slot]++;
        }
    }

    // Visual-only buffers, reused each render.
    private List<Vector3> positions = new();
    private List<Color> colors = new();
    private List<int> indices = new();

    /// <summary>Draw the flame sprites and reap finished one-shot sound instances.</summary>
    public void Render()
    {
        positions.Clear();
        colors.Clear();
        indices.Clear();

        // DustMag is a 2D array, so each puff's row is copied here to pass it as a span.
        Span<float> mag = stackalloc float[PuffVertices];
        for (var c = 0; c < _states.Length; c++)
        {
            var state = _states[c];
            for (var i = 0; i < PuffCapacity; i++)
            {
                if (state.DustStage[i] == 0) continue;
                for (var v = 0; v < PuffVertices; v++)
                    mag[v] = state.DustMag[i, v];
                AppendFan(state.DustX[i], state.DustY[i], state.DustZ[i], mag, DustColor(state.DustStage[i]),
                    FadeAlpha(state.DustStage[i]), positions, colors, indices);
            }
            if (state.BurstStage > 0)
                AppendFan(state.BurstX, World.Ground, state.BurstZ, state.BurstMag, DustColor(state.BurstStage),
                    FadeAlpha(state.BurstStage), positions, colors, indices);
        }

        // Skips the draw call on frames with no live puff or burst.
        if (indices.Count > 0)
            DriverInterface.DriverInterface.TheGraphics.G3D.DrawTriangles(
                CollectionsMarshal.AsSpan(positions), CollectionsMarshal.AsSpan(colors), CollectionsMarshal.AsSpan(indices));

        // Jump instances go inactive when their clip ends; dispose and drop them here.
        for (var i = _jumpInstances.Count - 1; i >= 0; i--)
        {
            if (_jumpInstances[i].IsActive) continue;
            _jumpInstances[i].Dispose();
            _jumpInstances.RemoveAt(i);
        }
    }

    /// <summary>Fire gradient across the dust life: yellow, then orange, then brown.</summary>
    private static Color DustColor(int stage)
    {
        // Stages 1-4 give yellow (t up to 0.375), 5-6 orange, 7-8 brown.
        var t = (stage - 1) / 8f;
        if (t < 0.4f) return new Color(255, 220, 110);
        if (t < 0.7f) return new Color(255, 140, 50);
        return new Color(180, 80, 30);
    }

    /// <summary>Sprite-style fade: the puff drops one step of the base alpha per stage.</summary>
    private static byte FadeAlpha(int stage) => (byte)(160 * (PuffLifeStages - stage + 1) / PuffLifeStages);

    /// <summary>
    /// Builds a flat fan of nine vertices, the centre plus eight rim points 45 degrees apart, and
    /// eight triangles.
    /// </summary>
    private static void AppendFan(float cx, float cy, float cz, ReadOnlySpan<float> mag, Color baseColor, byte alpha,
        List<Vector3> positions, List<Color> colors, List<int> indices)
    {
        var color = new Color(baseColor.R, baseColor.G, baseColor.B, alpha);
        var start = positions.Count;
        positions.Add(new Vector3(cx, cy, cz));
        colors.Add(color);

        for (var v = 0; v < PuffVertices; v++)
        {
            var angle = v * MathF.PI / 4f;
            positions.Add(new Vector3(cx + mag[v] * MathF.Cos(angle), cy, cz + mag[v] * MathF.Sin(angle)));
            colors.Add(color);
        }
        for (var v = 0; v < PuffVertices; v++)
        {
            // The last triangle closes the ring: with start 0 it is (0, 8, 1).
            var next = v + 1 == PuffVertices ? 0 : v + 1;
            indices.Add(start);
            indices.Add(start + 1 + v);
            indices.Add(start + 1 + next);
        }
    }

    public void Dispose()
    {
        foreach (var state in _states)
        {
            state.BoostSoundInstance?.Stop();
            state.BoostSoundInstance?.Dispose();
        }
        foreach (var instance in _jumpInstances)
            instance.Dispose();
        _jumpInstances.Clear();
        // Instances are released before the clips they were created from.
        _boostLoop?.Dispose();
        _jumpSound?.Dispose();
    }
}
