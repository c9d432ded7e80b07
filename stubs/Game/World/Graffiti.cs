// Stand-in for Il2CppScheduleOne.Graffiti: spray surfaces holding a drawing of strokes, and the interaction that opens them for painting.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Il2CppScheduleOne.Interaction;
using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace Il2CppScheduleOne.Graffiti
{
    public enum ESprayColor { White, Black, Red, Orange, Yellow, Green, Blue, Purple }

    public struct UShort2
    {
        public ushort X;
        public ushort Y;
        public UShort2(ushort x, ushort y) { X = x; Y = y; }
    }

    public class SprayStroke : Il2CppSystem.Object
    {
        public UShort2 Start;
        public UShort2 End;
        public ESprayColor Color;
        public byte StrokeSize;
        public SprayStroke(UShort2 start, UShort2 end, ESprayColor color, byte strokeSize) { Start = start; End = end; Color = color; StrokeSize = strokeSize; }
        internal int PixelCount => (System.Math.Abs(End.X - Start.X) + 1) * StrokeSize;
    }

    public class Drawing : Il2CppSystem.Object
    {
        public List<SprayStroke> Strokes = new List<SprayStroke>();
        public Texture2D OutputTexture { get; set; }
    }

    public class SpraySurface : MonoBehaviour
    {
        public int Width = 256;
        public int Height = 256;
        public Transform BottomLeftPoint;
        public DecalProjector Projector;
        public bool Editable = true;
        private Drawing drawing;

        public Vector3 TopRightPoint => BottomLeftPoint != null ? BottomLeftPoint.TransformPoint(new Vector3(Width / 100f, Height / 100f, 0f)) : transform.position;
        public int DrawingStrokeCount => drawing?.Strokes.Count ?? 0;
        public int DrawingPaintedPixelCount
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { int n = 0; if (drawing != null) foreach (var s in drawing.Strokes) n += s.PixelCount; return n; }
        }

        public bool CanBeEdited(bool checkLocal) => Editable;
        public void EnsureDrawingExists() { if (drawing == null) drawing = new Drawing { OutputTexture = new Texture2D(Width, Height) }; }
        public void ClearDrawing() => drawing?.Strokes.Clear();
        public void CacheDrawing() { }
        public void AddStrokes_Server(Il2CppSystem.Collections.Generic.List<SprayStroke> strokes, int seed) { EnsureDrawingExists(); drawing.Strokes.AddRange(strokes); }
        private void ResizeProjector() { if (Projector != null) Projector.size = new Vector3(Width / 100f, Height / 100f, Projector.size.z); }
    }

    public class WorldSpraySurface : SpraySurface
    {
        public bool HasEverBeenMarkedByPlayer;
    }

    public class SpraySurfaceInteraction : MonoBehaviour
    {
        public SpraySurface SpraySurface;
        public InteractableObject IntObj;
        public Canvas Canvas;
        public Transform CameraPosition;
        public bool IsOpen { get; private set; }
        public bool confirmationPanelOpen;
        public bool IsStroking;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Hovered() { if (IntObj != null) IntObj.SetMessage("Spray"); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Interacted() { if (SpraySurface != null && SpraySurface.CanBeEdited(true)) Open(); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Open()
        {
            IsOpen = true;
            SpraySurface?.EnsureDrawingExists();
            if (Canvas != null) Canvas.gameObject.SetActive(true);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Close()
        {
            IsOpen = false;
            IsStroking = false;
            if (Canvas != null) Canvas.gameObject.SetActive(false);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void StartStroke() => IsStroking = true;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void FixedUpdate() { if (!IsOpen) IsStroking = false; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool GetCursorPositionOnSurface(out ushort pixelX, out ushort pixelY)
        {
            pixelX = 0;
            pixelY = 0;
            return false;
        }

        private void ResizeCanvas() { }
    }
}
