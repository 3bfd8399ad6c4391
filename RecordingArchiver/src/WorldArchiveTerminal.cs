/*
 * Builds a small console out of cubes on the floor next to an UploadVideoStation and makes it an
 * interactable that opens the owner's archive terminal. Create asks TryPlace for a free, flat spot
 * and makes a root object in the station's scene. It then attaches this component, and Build
 * assembles the parts, label and single collider. Surface records each material it makes so
 * OnDestroy can release them. Update removes the console once the owner or station is gone, or the
 * client leaves the room or the surface.
 */
using EPOOutline;
using Photon.Pun;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Zorro.Core;

namespace RecordingArchiver;

public sealed class WorldArchiveTerminal :
    Interactable
{
    /// <summary>
    /// Holds every material made by Surface; the console owns them and frees them in OnDestroy.
    /// </summary>
    private readonly List<Material> materials = [];

    private ArchiveTerminal owner;

    internal UploadVideoStation Station;

    /// <summary>
    /// Returns null when TryPlace finds no spot. The root is lifted 0.95 above the floor point and
    /// Part subtracts 0.95 again, so the part heights in Build are measured from the floor.
    /// </summary>
    internal static WorldArchiveTerminal Create(
        ArchiveTerminal owner,
        UploadVideoStation station
    )
    {
        if (!TryPlace(
            station,
            out var position,
            out var rotation
        ))
        {
            return null;
        }

        var root = new GameObject(
            "RecordingArchiver Console"
        );

        // Places the console in the station's scene rather than whichever scene is active, so it
        // unloads with the station.
        SceneManager.MoveGameObjectToScene(
            root,
            station.gameObject.scene
        );

        root.transform.SetPositionAndRotation(
            position + Vector3.up * 0.95f,
            rotation
        );

        // If Build throws because the layer or shader is missing, the half-built root is destroyed
        // and the exception still reaches the caller.
        try
        {
            var terminal = root
                .AddComponent<WorldArchiveTerminal>();
            terminal.owner = owner;
            terminal.Station = station;

            terminal.hoverText =
                "Abrir archivo de grabaciones";
            terminal.Build();

            return terminal;
        }
        catch
        {
            Object.Destroy(root);
            throw;
        }
    }

    private static bool TryPlace(
        UploadVideoStation station,
        out Vector3 position,
        out Quaternion rotation
    )
    {
        // Flattens the station's facing onto the horizontal plane; if it points nearly straight up
        // or down, the result is near zero and world forward is used instead.
        var toward = Vector3.ProjectOnPlane(
            station.transform.forward,
            Vector3.up
        ).normalized;

        if (toward.sqrMagnitude < 0.1f)
        {
            toward = Vector3.forward;
        }

        rotation = Quaternion.LookRotation(toward);
        var right = rotation * Vector3.right;
        // Default footprint around the station pivot, used only when the station has no renderers.
        var bounds = new Bounds(
            station.transform.position,
            new Vector3(0.8f, 1.4f, 0.4f)
        );

        var renderers = station
            .GetComponentsInChildren<Renderer>();

        if (renderers.Length > 0)
        {
            bounds = renderers[0].bounds;

            foreach (var renderer in renderers.Skip(1))
            {
                bounds.Encapsulate(renderer.bounds);
            }
        }

        // Projects the box's horizontal half-extents onto each axis and adds clearance. With right
        // = (1,0,0) and extents.x = 0.4, side = 0.4 + 0.55 = 0.95.
        var side = Mathf.Abs(right.x) * bounds.extents.x +
            Mathf.Abs(right.z) * bounds.extents.z + 0.55f;
        var depth = Mathf.Abs(toward.x) * bounds.extents.x +
            Mathf.Abs(toward.z) * bounds.extents.z + 0.35f;

        // Starts 0.15 above the bottom of the bounds so the downward ray reaches the floor under
        // the station within 4 units.
        var source = new Vector3(
            bounds.center.x,
            bounds.min.y + 0.15f,
            bounds.center.z
        );

        // The floor is the nearest hit that faces mostly up (normal.y of at least 0.9), has no
        // rigidbody, isn't a player and isn't part of the station. With no such hit,
        // FirstOrDefault yields a default hit whose collider is null.
        var floor = Physics.RaycastAll(
            source,
            Vector3.down,
            4f,
            Physics.DefaultRaycastLayers,
            QueryTriggerInteraction.Ignore
        ).Where(hit =>
            hit.normal.y >= 0.90f &&
            StaticEnvironment(hit.collider) &&
            !hit.collider.transform.IsChildOf(
                station.transform
            )
        ).OrderBy(hit => hit.distance).FirstOrDefault();

        if (floor.collider == null)
        {
            position = default;
            return false;
        }

        // Candidates in order of preference: both sides set back by depth, then level with the
        // station, then set back a further 0.7, with right before left each time. The first one
        // that passes wins.
        Vector3[] offsets =
        [
            right * side - toward * depth,
            -right * side - toward * depth,
            right * side,
            -right * side,
            right * side - toward * (depth + 0.7f),
            -right * side - toward * (depth + 0.7f)
        ];

        foreach (var offset in offsets)
        {
            var sample = bounds.center + offset;
            // Probing from 0.25 above the floor with a 0.5 ray covers floor height plus or minus
            // 0.25; hits must also lie within 0.2 of it.
            sample.y = floor.point.y + 0.25f;

            var hits = Physics.RaycastAll(
                sample,
                Vector3.down,
                0.5f,
                Physics.DefaultRaycastLayers,
                QueryTriggerInteraction.Ignore
            ).OrderBy(hit => hit.distance);

            foreach (var hit in hits)
            {
                if (
                    Mathf.Abs(hit.point.y - floor.point.y) > 0.2f ||
                    hit.normal.y < 0.90f ||
                    !StaticEnvironment(hit.collider) ||
                    hit.collider.transform.IsChildOf(
                        station.transform
                    )
                )
                {
                    continue;
                }

                // Raised 5 mm so the overlap box below clears the floor surface itself.
                var point = hit.point + Vector3.up * 0.005f;

                // Matches the console's collider: centre 0.62 up with half-height 0.59, so the box
                // spans 0.035 to 1.215 above the floor. Colliders belonging to players are ignored
                // so a standing player doesn't block placement.
                var occupied = Physics
                    .OverlapBox(
                        point + Vector3.up * 0.62f,
                        new Vector3(0.39f, 0.59f, 0.3f),
                        rotation,
                        Physics.DefaultRaycastLayers,
                        QueryTriggerInteraction.Ignore
                    ).Any(collider =>
                        collider
                            .GetComponentInParent<Player>() == null
                    );

                if (occupied)
                {
                    continue;
                }

                position = point;
                return true;
            }
        }

        position = default;
        return false;
    }

    private static bool StaticEnvironment(
        Collider collider
    )
    {
        return collider.attachedRigidbody == null &&
            collider.GetComponentInParent<Player>() == null;
    }

    /// <summary>
    /// Picks URP Lit when a render pipeline asset is active, else Standard, falling back to
    /// Unlit/Color. Emission is 80% of the base colour; for the screen colour that gives (0.02,
    /// 0.136, 0.076).
    /// </summary>
    private Material Surface(
        Color color,
        bool emissive = false
    )
    {
        var shader = Shader.Find(
            GraphicsSettings.currentRenderPipeline != null ?
                "Universal Render Pipeline/Lit" :
                "Standard"
        ) ?? Shader.Find("Unlit/Color");

        if (shader == null)
        {
            throw new System.InvalidOperationException(
                "No compatible console material shader is " +
                "available."
            );
        }

        var material = new Material(shader)
        {
            name = "RecordingArchiver Console Material",
            color = color
        };

        materials.Add(material);

        if (material.HasProperty("_Smoothness"))
        {
            material.SetFloat("_Smoothness", 0.2f);
        }

        if (emissive && material.HasProperty("_EmissionColor"))
        {
            material.EnableKeyword("_EMISSION");
            material.SetColor("_EmissionColor", color * 0.8f);
        }

        return material;
    }

    /// <summary>
    /// Each part loses its collider so that only the root's BoxCollider is hit. It is disabled
    /// first because Destroy only takes effect at the end of the frame. Its renderer is registered
    /// with the outline component.
    /// </summary>
    private void Part(
        string name,
        Vector3 position,
        Vector3 scale,
        Material material
    )
    {
        var part = GameObject.CreatePrimitive(
            PrimitiveType.Cube
        );

        part.name = name;
        part.transform.SetParent(transform, false);
        part.transform.localPosition =
            position - Vector3.up * 0.95f;
        part.transform.localScale = scale;

        var collider = part.GetComponent<Collider>();
        collider.enabled = false;
        Destroy(collider);

        var renderer = part.GetComponent<MeshRenderer>();
        renderer.sharedMaterial = material;

        m_outline.TryAddTarget(
            new OutlineTarget(renderer, 0)
        );
    }

    private void Build()
    {
        // Only the root gets this layer; the cube parts have no colliders, so the root collider
        // alone takes interaction hits.
        var interactableLayer = LayerMask
            .NameToLayer("Interactable");

        if (interactableLayer < 0)
        {
            throw new System.InvalidOperationException(
                "The native interaction layer is unavailable."
            );
        }

        gameObject.layer = interactableLayer;

        var metal = Surface(
            new Color(0.32f, 0.34f, 0.32f)
        );
        var dark = Surface(
            new Color(0.045f, 0.055f, 0.05f)
        );
        var light = Surface(
            new Color(0.025f, 0.17f, 0.095f),
            emissive: true
        );

        Part(
            "Base",
            new Vector3(0f, 0.04f, 0f),
            new Vector3(0.55f, 0.08f, 0.42f),
            metal
        );
        Part(
            "Pedestal",
            new Vector3(0f, 0.35f, 0.04f),
            new Vector3(0.22f, 0.55f, 0.22f),
            metal
        );
        Part(
            "Desk",
            new Vector3(0f, 0.65f, 0f),
            new Vector3(0.74f, 0.07f, 0.54f),
            metal
        );
        Part(
            "Keyboard",
            new Vector3(0f, 0.71f, -0.15f),
            new Vector3(0.56f, 0.04f, 0.18f),
            dark
        );

        // Three key rows at z = -0.20, -0.155 and -0.11, 4.5 cm apart.
        for (var index = 0; index < 3; index++)
        {
            Part(
                "Keys",
                new Vector3(
                    0f,
                    0.735f,
                    -0.20f + index * 0.045f
                ),
                new Vector3(0.46f, 0.008f, 0.022f),
                metal
            );
        }

        Part(
            "Monitor",
            new Vector3(0f, 0.94f, 0.08f),
            new Vector3(0.66f, 0.48f, 0.36f),
            metal
        );
        Part(
            "Bezel",
            new Vector3(0f, 0.96f, -0.109f),
            new Vector3(0.57f, 0.35f, 0.025f),
            dark
        );
        // Sits in front of the bezel. The bezel's front face is at -0.1215 and the screen spans
        // -0.136 to -0.122.
        Part(
            "Screen",
            new Vector3(0f, 0.96f, -0.129f),
            new Vector3(0.51f, 0.29f, 0.014f),
            light
        );
        Part(
            "Power",
            new Vector3(0.25f, 0.76f, -0.11f),
            new Vector3(0.025f, 0.025f, 0.01f),
            light
        );

        var labelObject = new GameObject("Console label");
        var label = labelObject
            .AddComponent<TextMeshPro>();

        label.transform.SetParent(transform, false);
        // Set directly on the root without the 0.95 offset, so it sits 0.96 above the floor like
        // the screen, 5 mm in front of its face at -0.136.
        label.transform.localPosition =
            new Vector3(0f, 0.01f, -0.141f);
        // Reuses the font of the Modal's body text.
        label.font = RetrievableResourceSingleton<Modal>
            .Instance.BodyText.font;
        label.text = "ARCHIVO\nGRABACIONES";
        label.richText = false;
        label.color = new Color(
            0.65f,
            1f,
            0.72f
        );
        label.alignment = TextAlignmentOptions.Center;
        label.fontSize = 1.5f;
        // Text scales between 0.5 and 2 to fit a 0.47 by 0.24 box, just inside the 0.51 by 0.29
        // screen.
        label.enableAutoSizing = true;
        label.fontSizeMin = 0.5f;
        label.fontSizeMax = 2f;
        label.rectTransform.sizeDelta =
            new Vector2(0.47f, 0.24f);

        // A centre of -0.33 below the root puts the box 0.62 above the floor. A height of 1.24
        // spans floor to 1.24, and the width and depth match the desk.
        var collider = gameObject
            .AddComponent<BoxCollider>();
        collider.center = new Vector3(0f, -0.33f, 0f);
        collider.size = new Vector3(
            0.74f,
            1.24f,
            0.54f
        );
    }

    /// <summary>
    /// Only the local player may use the console, and only while the owner allows the terminal to
    /// open.
    /// </summary>
    public override bool IsValid(Player player)
    {
        return owner != null &&
            Station != null &&
            player == Player.localPlayer &&
            owner.CanOpenTerminal;
    }

    /// <summary>
    /// Checks IsValid again before opening, so a call that skips the check still respects it.
    /// </summary>
    public override void Interact(Player player)
    {
        if (IsValid(player))
        {
            owner.OpenTerminal();
        }
    }

    /// <summary>
    /// Checked every frame, so the console disappears as soon as any condition fails.
    /// </summary>
    private void Update()
    {
        if (owner == null ||
            Station == null ||
            !PhotonNetwork.InRoom ||
            !PhotonGameLobbyHandler.IsSurface)
        {
            Destroy(gameObject);
        }
    }

    /// <summary>
    /// Materials created with new Material aren't released with the GameObject, so each one is
    /// destroyed here.
    /// </summary>
    private void OnDestroy()
    {
        foreach (var material in materials)
        {
            if (material != null)
            {
                Destroy(material);
            }
        }
    }
}
