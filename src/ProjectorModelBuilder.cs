using MelonLoader;
using UnityEngine;

namespace DradeNor;

/// <summary>
/// Builds a standing tripod projector 3D model for the video projector furniture.
/// Provides both the actual projector and a ghost preview version for placement.
/// </summary>
public static class ProjectorModelBuilder
{
    private const float BODY_WIDTH = 0.30f;
    private const float BODY_HEIGHT = 0.10f;
    private const float BODY_DEPTH = 0.24f;
    private const float LENS_RADIUS = 0.04f;
    private const float LENS_DEPTH = 0.05f;
    
    // Standing tripod constants
    private const float STAND_HEIGHT = 1.0f;
    private const float POLE_RADIUS = 0.015f;
    private const float FOOT_SPREAD = 0.40f;
    private const float JOINT_HEIGHT_RATIO = 0.85f;

    private static Shader? _urpShader;

    /// <summary>
    /// Create a standing cinematic video projector attached to a central column on a 3-legged tripod.
    /// </summary>
    public static GameObject BuildProjectorModel(bool isGhost = false)
    {
        var root = new GameObject(isGhost ? "ProjectorGhost" : "Projector");

        // Color scheme
        var mainBodyColor = isGhost
            ? new Color(0.2f, 1.0f, 0.3f, 0.45f)  // Green transparent for ghost
            : new Color(0.12f, 0.12f, 0.15f, 1f); // Dark cinematic gunmetal gray/black for actual
            
        var poleColor = isGhost
            ? new Color(0.2f, 1.0f, 0.3f, 0.45f)
            : new Color(0.3f, 0.3f, 0.32f, 1f); // Brushed steel color for poles

        var ventColor = isGhost
            ? new Color(0.2f, 1.0f, 0.3f, 0.45f)
            : new Color(0.08f, 0.08f, 0.10f, 1f); // Deep carbon black for vents

        // ── 1. Central Pole ──
        var centerPole = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
        centerPole.name = "CenterPole";
        centerPole.transform.SetParent(root.transform, false);
        // Unity's cylinder primitive is 2 units tall with a 0.5 radius, so Y scale is half the
        // wanted height and X/Z scale is twice the radius. This gives a 1.0 m pole, 0.03 m across,
        // spanning Y 0 to 1.0.
        centerPole.transform.localScale = new Vector3(POLE_RADIUS * 2f, STAND_HEIGHT / 2f, POLE_RADIUS * 2f);
        centerPole.transform.localPosition = new Vector3(0f, STAND_HEIGHT / 2f, 0f);
        SetupPart(centerPole, isGhost, poleColor);

        // ── 2. Tripod Legs ──
        for (int i = 0; i < 3; i++)
        {
            // At 0, 120 and 240 degrees, one leg points straight forward (+Z) under the lens and
            // the other two trail behind.
            float angle = i * 120f;
            CreateTripodLeg(root.transform, angle, isGhost, poleColor);
        }

        // ── 3. Mounting Plate ──
        var mountPlate = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
        mountPlate.name = "MountPlate";
        mountPlate.transform.SetParent(root.transform, false);
        mountPlate.transform.localScale = new Vector3(0.08f, POLE_RADIUS, 0.08f);
        // A Y scale of POLE_RADIUS makes a plate 0.03 m tall. Centred at 1.0075, it spans about
        // 0.9925 to 1.0225, covering the pole tip.
        mountPlate.transform.localPosition = new Vector3(0f, STAND_HEIGHT + POLE_RADIUS / 2f, 0f);
        SetupPart(mountPlate, isGhost, poleColor);

        // Body centre Y is 1.0 + 0.015 + 0.05 = 1.065, so the body spans 1.015 to 1.115. The
        // grille and the collider height both depend on that 1.115 top.
        float bodyBaseY = STAND_HEIGHT + POLE_RADIUS + BODY_HEIGHT / 2f;

        // ── 4. Projector Chassis Body ──
        var body = GameObject.CreatePrimitive(PrimitiveType.Cube);
        body.name = "Body";
        body.transform.SetParent(root.transform, false);
        body.transform.localScale = new Vector3(BODY_WIDTH, BODY_HEIGHT, BODY_DEPTH);
        body.transform.localPosition = new Vector3(0f, bodyBaseY, 0f);
        SetupPart(body, isGhost, mainBodyColor);

        // ── 5. Passive Vent Grille ──
        var grille = GameObject.CreatePrimitive(PrimitiveType.Cube);
        grille.name = "VentGrille";
        grille.transform.SetParent(root.transform, false);
        grille.transform.localScale = new Vector3(BODY_WIDTH * 0.6f, 0.005f, BODY_DEPTH * 0.5f);
        // LENS_DEPTH (0.05) equals BODY_HEIGHT / 2 here, so 1.065 + 0.05 + 0.0025 = 1.1175 sits
        // the 0.005 m grille flush on the body top. Changing LENS_DEPTH moves the grille even if
        // the body stays the same.
        grille.transform.localPosition = new Vector3(0f, bodyBaseY + LENS_DEPTH + 0.0025f, -BODY_DEPTH * 0.1f);
        SetupPart(grille, isGhost, ventColor);

        // ── 6. Front Lens Housing ──
        var lens = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
        lens.name = "Lens";
        lens.transform.SetParent(root.transform, false);
        lens.transform.localScale = new Vector3(LENS_RADIUS * 2f, LENS_DEPTH / 2f, LENS_RADIUS * 2f);
        // Lens centre Z is 0.12 + 0.025 = 0.145, so its back face meets the body front at 0.12 and
        // its front face is at 0.17. Local +Z is treated as the projector's front.
        lens.transform.localPosition = new Vector3(0f, bodyBaseY, BODY_DEPTH / 2f + LENS_DEPTH / 2f);
        // This rotation turns the cylinder's Y axis to point along +Z, so the lens length runs
        // forward.
        lens.transform.localRotation = Quaternion.Euler(90, 0, 0);
        SetupPart(lens, isGhost, poleColor);

        // ── 7. Lens Glass ──
        var lensGlass = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
        lensGlass.name = "LensGlass";
        // This part is parented to the lens, so its scale and position are in the lens's rotated
        // cylinder units, not metres. Local Y runs forward here, and 1.0 is the lens front face.
        lensGlass.transform.SetParent(lens.transform, false);
        lensGlass.transform.localScale = new Vector3(0.7f, 0.15f, 0.7f);
        lensGlass.transform.localPosition = new Vector3(0f, 0.6f, 0f);
        SetupPart(lensGlass, isGhost, ventColor);

        // ── 8. Collider (only for the actual object) ──
        if (!isGhost)
        {
            var boxCollider = root.AddComponent<BoxCollider>();
            // This matches the body top at 1.115. Adding LENS_DEPTH to the size makes the box span
            // about -0.025 to 1.14 in Y.
            float colliderHeight = 1.115f;
            boxCollider.center = new Vector3(0f, colliderHeight / 2f, 0f);
            // The box is 0.9 m wide and 0.9 m deep, wider than the 0.8 m spread across opposite
            // foot directions. It is used for interaction because every part's own collider is
            // removed.
            boxCollider.size = new Vector3(BODY_WIDTH * 3.0f, colliderHeight + LENS_DEPTH, BODY_DEPTH * 3.75f);
        }

        DabLogger.Info(DabLogger.LogModule.INIT, $"Built standing projector model (ghost={isGhost})");
        return root;
    }

    /// <summary>
    /// Generates a sleek straight stand leg with an elbow joint foot pad.
    /// </summary>
    private static void CreateTripodLeg(Transform parent, float angleDegrees, bool isGhost, Color color)
    {
        float radAngle = angleDegrees * Mathf.Deg2Rad;
        // Sin for X and Cos for Z make angle 0 point along +Z, matching the lens direction.
        var legRadial = new Vector3(Mathf.Sin(radAngle), 0f, Mathf.Cos(radAngle));
        
        float upperY = STAND_HEIGHT * JOINT_HEIGHT_RATIO;
        
        // Points in local coordinates
        var upperPoint = new Vector3(0f, upperY, 0f) + legRadial * 0.02f;
        // For the 0 degree leg, the top is at (0, 0.85, 0.02) and the foot at (0, 0.005, 0.4). The
        // length is about 0.927 m.
        var lowerPoint = legRadial * FOOT_SPREAD;
        lowerPoint.y = 0.005f;

        // Calculate direct straight line length and direction
        var diff = lowerPoint - upperPoint;
        float length = diff.magnitude;
        var direction = diff.normalized;
        
        Vector3 legMidpoint = (upperPoint + lowerPoint) / 2f;

        // 1. Inner Upper Joint Sphere (hides vertical pole seams)
        var upperJoint = GameObject.CreatePrimitive(PrimitiveType.Sphere);
        upperJoint.name = $"UpperJoint_{angleDegrees}";
        upperJoint.transform.SetParent(parent, false);
        upperJoint.transform.localScale = new Vector3(0.025f, 0.025f, 0.025f);
        upperJoint.transform.localPosition = upperPoint;
        SetupPart(upperJoint, isGhost, color);

        // 2. Straight Sleek Leg
        var leg = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
        leg.name = $"Leg_{angleDegrees}";
        leg.transform.SetParent(parent, false);
        // Y scale is half the length because the cylinder mesh is 2 units tall. Placing it at the
        // midpoint makes its ends land on both points.
        leg.transform.localScale = new Vector3(POLE_RADIUS * 1.5f, length / 2f, POLE_RADIUS * 1.5f);
        leg.transform.localPosition = legMidpoint;
        
        // Tilt Cylinder Y-axis toward the stand direction
        leg.transform.localRotation = Quaternion.FromToRotation(Vector3.up, direction);
        SetupPart(leg, isGhost, color);

        // 3. Anti-slip pad at end of leg
        var footPad = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
        footPad.name = $"FootPad_{angleDegrees}";
        footPad.transform.SetParent(parent, false);
        footPad.transform.localScale = new Vector3(0.04f, 0.01f, 0.04f);
        footPad.transform.localPosition = new Vector3(lowerPoint.x, 0.005f, lowerPoint.z);
        SetupPart(footPad, isGhost, isGhost ? color : new Color(0.05f, 0.05f, 0.05f, 1f));
    }

    /// <summary>
    /// Configure a primitive part's material and remove its default Collider.
    /// </summary>
    private static void SetupPart(GameObject part, bool isGhost, Color color)
    {
        // Reading .material gives this renderer its own material instance, so colour changes on
        // one part never reach the others.
        var renderer = part.GetComponent<MeshRenderer>();
        if (isGhost)
        {
            MakeTransparent(renderer.material, color);
        }
        else
        {
            SetupUrpMaterial(renderer.material, color);
        }

        // Remove default primitive collider
        var primCol = part.GetComponent<Collider>();
        if (primCol != null)
        {
            // Destroy is deferred to the end of the frame, so the primitive collider still exists
            // during the frame this part is built.
            UnityEngine.Object.Destroy(primCol);
        }
    }

    /// <summary>
    /// Build a ghost preview version of the projector stand — transparent green colored primitive.
    /// </summary>
    public static GameObject BuildGhostPreview()
    {
        var ghost = BuildProjectorModel(isGhost: true);
        SetGhostValid(ghost, true);
        return ghost;
    }

    /// <summary>
    /// Set the ghost projector color to green (valid) or red (invalid placement).
    /// </summary>
    public static void SetGhostValid(GameObject ghost, bool isValid)
    {
        if (ghost == null) return;
        var validColor = new Color(0.2f, 1.0f, 0.3f, 0.45f);   // Green
        var invalidColor = new Color(1.0f, 0.2f, 0.2f, 0.45f);  // Red

        var color = isValid ? validColor : invalidColor;

        // Passing true includes inactive children, so hidden parts also recolour and stay in step
        // when shown again.
        var renderers = ghost.GetComponentsInChildren<Renderer>(true);
        foreach (var renderer in renderers)
        {
            if (renderer == null) continue;
            try
            {
                // This re-applies the full transparent setup rather than only the colour. Any
                // failure on one part is swallowed so the others still get recoloured.
                MakeTransparent(renderer.material, color);
            }
            catch { }
        }
    }

    /// <summary>
    /// The shader lookup is cached in a static field and runs only once, while the result is null.
    /// Shader.Find returns null for shaders not included in the build, hence the fallback chain.
    /// </summary>
    private static Shader? GetUrpShader()
    {
        if (_urpShader == null)
        {
            _urpShader = Shader.Find("Universal Render Pipeline/Lit");
            if (_urpShader == null)
                _urpShader = Shader.Find("Universal Render Pipeline/Simple Lit");
            if (_urpShader == null)
                _urpShader = Shader.Find("Sprites/Default"); // fallback logic
        }
        return _urpShader;
    }

    private static void SetupUrpMaterial(Material mat, Color color)
    {
        if (mat == null) return;
        var shader = GetUrpShader();
        if (shader != null)
        {
            mat.shader = shader;
        }

        mat.color = color;
        if (mat.HasProperty("_BaseColor"))
            mat.SetColor("_BaseColor", color);
            
        if (mat.HasProperty("_Smoothness"))
            mat.SetFloat("_Smoothness", 0.5f);
        if (mat.HasProperty("_Metallic"))
            mat.SetFloat("_Metallic", 0.3f);
    }

    private static void MakeTransparent(Material mat, Color color)
    {
        if (mat == null) return;
        var shader = GetUrpShader();
        if (shader != null)
        {
            mat.shader = shader;
        }

        mat.color = color;

        // _Surface only exists on URP shaders. The else branch handles the built-in style blend
        // properties used by the fallback shader.
        if (mat.HasProperty("_Surface"))
        {
            // URP Transparent
            mat.SetFloat("_Surface", 1); // 1 = Transparent
            mat.SetFloat("_Blend", 0);   // 0 = Alpha
            mat.SetFloat("_SrcBlend", (float)UnityEngine.Rendering.BlendMode.SrcAlpha);
            mat.SetFloat("_DstBlend", (float)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            mat.SetFloat("_ZWrite", 0);  // Off for transparency
            mat.SetFloat("_AlphaClip", 0);

            if (mat.HasProperty("_BaseColor"))
                mat.SetColor("_BaseColor", color);

            mat.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
            mat.DisableKeyword("_SURFACE_TYPE_OPAQUE");
            // The Transparent queue (3000) draws this after opaque geometry, which alpha blending
            // with ZWrite off needs.
            mat.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent;
        }
        else
        {
            // Standard or fallback transparent handling
            mat.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
            mat.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            mat.SetInt("_ZWrite", 0);
            mat.DisableKeyword("_ALPHATEST_ON");
            mat.DisableKeyword("_ALPHAPREMULTIPLY_ON");
            mat.EnableKeyword("_ALPHABLEND_ON");
            mat.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent;
        }
    }

    /// <summary>
    /// Create a 3D quad that acts as the projection surface on the wall.
    /// The video texture will be mapped onto this quad.
    /// </summary>
    public static GameObject CreateProjectionQuad()
    {
        var quad = GameObject.CreatePrimitive(PrimitiveType.Quad);
        quad.name = "ProjectionSurface";

        // Remove collider (it's just a visual, interactions go through the tripod)
        var col = quad.GetComponent<Collider>();
        if (col != null) UnityEngine.Object.Destroy(col);

        var renderer = quad.GetComponent<MeshRenderer>();

        // Use a self-illuminating shader so the video is visible in the dark
        Shader unlitShader = Shader.Find("Unlit/Texture");
        if (unlitShader == null)
            unlitShader = Shader.Find("Universal Render Pipeline/Unlit");
        if (unlitShader == null)
            unlitShader = Shader.Find("Sprites/Default");

        if (unlitShader != null)
        {
            var mat = new Material(unlitShader);
            mat.color = Color.white;
            renderer.material = mat;
        }

        // Default size — will be scaled based on projection distance
        quad.transform.localScale = new Vector3(1.6f, 0.9f, 1f);

        return quad;
    }

    public static void SetProjectionTexture(GameObject quad, Texture texture)
    {
        if (quad == null) return;
        var renderer = quad.GetComponent<MeshRenderer>();
        if (renderer != null && renderer.material != null)
        {
            // A null texture clears the image and leaves the white base colour.
            renderer.material.mainTexture = texture;
        }
    }

    /// <summary>
    /// Calculate the projection surface size based on distance from stand, vertical FOV, and aspect ratio.
    /// </summary>
    public static Vector2 CalculateProjectionSize(float distance, float fovDegrees, float aspectRatio = 16f / 9f)
    {
        float fovRad = fovDegrees * Mathf.Deg2Rad;
        // Example: distance 3 and fov 30 give 2 × 3 × tan(15°), about 1.61 m high, and about 2.86
        // m wide at 16:9. A distance of 0 gives a zero size, and fov values near 180 grow without
        // bound.
        float projHeight = 2f * distance * Mathf.Tan(fovRad / 2f);
        float projWidth = projHeight * aspectRatio;
        return new Vector2(projWidth, projHeight);
    }
}
