/*
 * A jigsaw piece that shares group state with the pieces joined to it. ConnectTo merges two groups
 * so that every member points to one connectedPieces list, one membership bitfield and one
 * mainPiece. Movement setters go through mainPiece: UpdateAngle recomputes each member's offset
 * from its grid coordinates (cx, cy) and the rotation, then UpdatePosition places every member at
 * mainPiece's position plus that offset. Vertex colors carry rotation and opacity, the shadow is
 * tinted and moved by depth, and PointOpaque tests hits against a packed bitmask.
 */
using UnityEngine;
using System.Collections.Generic;

public class Piece : MonoBehaviour
{
    public Jigsaw jigsaw;
    public int index;
    public int cx;
    public int cy;
    public int width;
    public int height;

    public Piece[] neighbors;
    public Transform shadow;
    public Transform slice;
    public Transform tr;
    public Mesh pieceMesh;
    public Mesh sliceMesh;
    public Mesh shadowMesh;
    public Material shineMaterial;
    /// <summary>
    /// Byte 0 is the mask width and byte 1 its height; after them come one bit per cell, row by
    /// row, with the lowest bit first.
    /// </summary>
    public byte[] opaqueData;

    public Piece mainPiece;
    public List<Piece> connectedPieces;
    /// <summary>
    /// Indexed by Piece.index, this marks which pieces are already in connectedPieces so a merge
    /// adds none twice. The same array is shared by the whole group.
    /// </summary>
    public bool[] connectedPiecesField;
    public Vector3 position;
    public Vector3 deltaPosition = Vector3.zero;	// delta position inside group

    public Vector2 colliderCenter;
    public Vector2 colliderSize;
    public Vector2 prevSlicePos;

    public float maxRadius;
    public float sqrMaxRadius;

    /// <summary>
    /// Sine and cosine of angle divided by 100, so a cx/cy difference of 1 becomes 0.01 units of
    /// offset.
    /// </summary>
    public float sina;
    public float cosa;
    /// <summary>
    /// ang % 360 never yields 999, so the first call to set an in-range angle takes the rotation
    /// branch.
    /// </summary>
    public float angle = 999;
    public Color32 pieceColor = new Color32(0,0,0,0);

    public int order;

    public Material material;
    public Material clippedMaterial;
    public Material ownMaterial;
    public Vector3 panelScale;
    public bool isEdge;
    public bool isAbovePanel;
    /// <summary>
    /// Setting true disables the collider while the magnet is on; setting false does not enable it
    /// again.
    /// </summary>
    public bool placed
    {
        get { return _placed; }
        set
        {
            _placed = value;
            if (value && jigsaw.touchManager.magnetEnabled)
            {
                GetComponent<BoxCollider>().enabled = false;
            }
        }
    }
    /// <summary>
    /// Swaps to the clipped material on the panel and back off it, for the slice too; setting an
    /// unchanged value does nothing.
    /// </summary>
    public bool onPanel
    {
        get { return _onPanel; }
        set
        {
            if (value == _onPanel) return;
            _onPanel = value;
            if (_onPanel)
            {
                renderer.sharedMaterial = clippedMaterial;
                if (slice != null)
                {
                    slice.renderer.sharedMaterial = clippedMaterial;
                }
            }
            else
            {
                renderer.sharedMaterial = material;
                if (slice != null)
                {
                    slice.renderer.sharedMaterial = material;
                }
            }
        }
    }

    private bool _placed;
    private bool _onPanel;

    private byte _opacity = 255;
    /// <summary>
    /// Stored as a byte, so 0.5 becomes 127. The alpha goes into the shared colors array, so the
    /// RGB written is whatever UpdateAngle last put there. Zero alpha also hides the piece and its
    /// shadow.
    /// </summary>
    public float opacity
    {
        set
        {
            _opacity = (byte)(value * 255);
            for (int i = 0; i < colors.Length; i++)
            {
                colors[i].a = _opacity;
            }
            pieceMesh.colors32 = colors;
            renderer.enabled = _opacity != 0;
            shadow.renderer.enabled = _opacity != 0;
            if (sliceMesh != null)
            {
                Color32[] sliceColors = sliceMesh.colors32;
                // Bounded by colors.Length, so only the first four slice colors get the new alpha.
                for (int i = 0; i < colors.Length; i++)
                {
                    sliceColors[i].a = _opacity;
                }
                sliceMesh.colors32 = sliceColors;
            }
        }
        get
        {
            return _opacity/255f;
        }
    }

    /// <summary>
    /// Scratch arrays shared by all pieces. Assigning them to colors32 requires meshes with exactly
    /// four vertices.
    /// </summary>
    static Color32[] colors = new Color32[4];
    static Color32[] shadowColors = new Color32[4];

    /// <summary>
    /// pos is where this piece should be, and subtracting its offset gives mainPiece's position.
    /// UpdateAngle runs first, so the offset is already rotated when pos - deltaPosition is
    /// evaluated.
    /// </summary>
    public void SetPosition(Vector3 pos, float ang)
    {
        if (angle != ang)
        {
            mainPiece.UpdateAngle(ang % 360);
            mainPiece.UpdatePosition(pos - deltaPosition);
        }
        else if (position != pos)
        {
            mainPiece.UpdatePosition(pos - deltaPosition);
        }
    }
    /// <summary>
    /// After rotation this piece's new offset is subtracted from its own position, so it stays put
    /// and the rest of the group swings around it. A lone piece needs no move.
    /// </summary>
    public void SetAngle(float ang)
    {
        if (angle != ang)
        {
            mainPiece.UpdateAngle(ang % 360);
            if (connectedPieces.Count > 1)
                mainPiece.UpdatePosition(position - deltaPosition);
        }
    }
    public void SetXYandAngle(float x, float y, float ang)
    {
        var pos = position;

        pos.x = x;
        pos.y = y;

        if (angle != ang)
        {
            mainPiece.UpdateAngle(ang % 360);
            mainPiece.UpdatePosition(pos - deltaPosition);
        }
        else if (position != pos)
        {
            mainPiece.UpdatePosition(pos - deltaPosition);
        }
    }

    /// <summary>
    /// Moves the whole group to depth z and keeps its x and y; mainPiece's x and y are this piece's
    /// position minus its offset.
    /// </summary>
    public void SetZ(float z)
    {
        if (position.z != z)
        {
            mainPiece.UpdatePosition(new Vector3(position.x - deltaPosition.x, position.y - deltaPosition.y, z));
        }
    }

    /// <summary>
    /// Runs on mainPiece: its own offset becomes zero and each member's (dx, dy) is rotated. At
    /// 90°, cosa ≈ 0 and sina = 0.01, so dx = 10 gives an offset of (0, 0.1).
    /// </summary>
    public void UpdateAngle(float ang)
    {
        angle = ang;
        deltaPosition = Vector3.zero;
        float angleInRadians = angle * (Mathf.PI / 180);
        cosa = Mathf.Cos(angleInRadians) / 100f;
        sina = Mathf.Sin(angleInRadians) / 100f;

        // The direction at angle + 45°, plus a z of 0.6, is normalized into 1–255 per channel: at
        // 0° it gives about (205, 205, 193).
        Vector3 c = new Vector3(Mathf.Sin(angleInRadians + Mathf.PI / 4), Mathf.Cos(angleInRadians + Mathf.PI / 4), 0.6f);
        c = c.normalized * 127 + new Vector3(128, 128, 128);

        Color32 color = new Color32((byte)c.x, (byte)c.y, (byte)c.z, _opacity);
        // Ensures r and g are never both zero.
        if (color.r == 0 && color.g == 0) color.r = 1;

        for (int i = 0; i < colors.Length; i++)
        {
            colors[i] = color;
        }

        var euler = new Vector3(0, 0, angle);
        
        connectedPieces.ForEach(p =>
        {
            if (p != this)
            {
                float dx = p.cx - cx;
                float dy = p.cy - cy;

                p.deltaPosition.x = cosa * dx - sina * dy;
                p.deltaPosition.y = sina * dx + cosa * dy;
            }
            p.pieceMesh.colors32 = colors;
            p.angle = angle;
            p.tr.localEulerAngles = euler;
        });
    }

    /// <summary>
    /// Called on mainPiece only. Every member's position is stored even without a transform, and
    /// shadows are refreshed only when z changed.
    /// </summary>
    void UpdatePosition(Vector3 pos)
    {
        bool updateZ = pos.z != position.z;

        connectedPieces.ForEach(p =>
        {
            p.position = pos + p.deltaPosition;
            if (p.tr != null)
            {
                p.tr.localPosition = p.position;
                if (updateZ)
                {
                    p.UpdateZ();
                }
            }
        });
    }

    /// <summary>
    /// Depths above -0.005 hide the shadow. Otherwise the shadow is pushed behind the whole sorted
    /// stack, at least 0.01 deep, and tinted by depth: z = -0.25 gives zz = 0.5, r = 63, g = 165
    /// and, at full opacity, alpha = 176.
    /// </summary>
    public void UpdateZ()
    {
        var z = position.z;

        if (z > -0.005f)
        {
            shadow.renderer.enabled = false;
        }
        else
        {
            var sz = -Jigsaw.PIECES_SORT_STEP * Jigsaw.instance.pieces.Length - z;

            shadow.localPosition = new Vector3(0, 0, sz < 0.00001f? 0.01f : sz);
            shadow.renderer.enabled = true;

            float zz = Mathf.Clamp01(-z) * 2;

            Color32 color = new Color32((byte)(Mathf.Clamp((1 - zz) / 2, 0, 0.59f) * 255),
                                        (byte)(Mathf.Clamp((zz) / 4 + 0.5f, 0.65f, 0.8f) * 255), 0,
                                        (byte)((192 - zz * 32) * _opacity / 255));
            for (int i = 0; i < shadowColors.Length; i++)
            {
                shadowColors[i] = color;
            }

            shadowMesh.colors32 = shadowColors;
        }
    }

    /// <summary>
    /// A piece with no mask counts as opaque. The hit is mapped into the collider rectangle with v
    /// flipped, and points outside it miss. Example: an 8×4 mask with u = 0.5 and v = 0.25 gives
    /// cell (4, 1), bit index 12, so bit 4 of opaqueData[3] is tested.
    /// </summary>
    public bool PointOpaque(RaycastHit hit)
    {
        if (opaqueData == null || opaqueData.Length == 0) return true;

        Vector3 p = transform.InverseTransformPoint(hit.point) / 1.25f;

        float u = 0.5f + (-colliderCenter.x + p.x) / colliderSize.x;
        float v = 0.5f + (colliderCenter.y - p.y) / colliderSize.y;

        if (u < 0 || v < 0 || u >= 1 || v >= 1)
            return false;
        int x = (int)(opaqueData[0] * u);
        int y = (int)(opaqueData[1] * v);

        int bitIndex = x + y * (int)opaqueData[0];
        int bitTest = 1 << (bitIndex & 7);

        return (opaqueData[2 + (bitIndex >> 3)] & bitTest) != 0;
    }

    /// <summary>
    /// Members are appended in list order, so they keep their relative order.
    /// </summary>
    public void Bring2Front()
    {
        // Bring connected pieces to front if you move it
        connectedPieces.ForEach(p =>
        {
            jigsaw.sortedPieces.Remove(p);
            jigsaw.sortedPieces.AddLast(p);
        });

        jigsaw.SortPieces();
    }

    /// <summary>
    /// Calling AddFirst in list order puts the group at the start in reverse order.
    /// </summary>
    public void Send2Back()
    {
        connectedPieces.ForEach(p =>
        {
            jigsaw.sortedPieces.Remove(p);
            jigsaw.sortedPieces.AddFirst(p);
        });

        jigsaw.SortPieces();
    }

    /// <summary>
    /// Adds the other group's members to this group's list, skipping any already marked. Every
    /// member then shares the list and bitfield and takes this piece as mainPiece. placed spreads
    /// if either group was placed, and UpdateAngle recomputes the offsets so joined pieces take on
    /// this piece's rotation.
    /// </summary>
    public void ConnectTo(Piece piece)
    {
        placed |= piece.placed;

        piece.connectedPieces.ForEach(
            p => {
                if (!connectedPiecesField[p.index]) {
                    connectedPiecesField[p.index] = true;
                    connectedPieces.Add(p);
                }
            });

        connectedPieces.ForEach(p =>
        {
            p.placed |= placed;
            p.mainPiece = this;
            p.connectedPieces = connectedPieces;
            p.connectedPiecesField = connectedPiecesField;
        });

        UpdateAngle(angle);
    }

    /// <summary>
    /// Gives where p must sit beside this piece under the group's rotation: at angle 0, a cx
    /// difference of 10 adds 0.1 to x.
    /// </summary>
    public Vector3 GetPieceConnectPosition(Piece p, float z)
    {
        int dx = p.cx - this.cx;
        int dy = p.cy - this.cy;

        Vector3 pos = this.position;
        pos.x += mainPiece.cosa * dx - mainPiece.sina * dy;
        pos.y += mainPiece.sina * dx + mainPiece.cosa * dy;
        pos.z = z;

        return pos;
    }

    /// <summary>
    /// Adds a child overlay that reuses the piece geometry with its two UV channels swapped and
    /// sits just off the piece toward negative z.
    /// </summary>
    public void Shine()
    {
        // Inactive pieces get no shine.
        if (!gameObject.activeSelf) {
            return;
        }

        Color32 shineColor = new Color32(0, 0, 0, 0);
        Color32[] shineColors = new[] { shineColor, shineColor, shineColor, shineColor };

        var go = new GameObject("shine");
        go.layer = Jigsaw.PIECE_LAYER;
        var tr = go.transform;
        tr.parent = transform;
        tr.localPosition = new Vector3(0, 0, -0.000001f);
        tr.localScale = Vector3.one;
        tr.localEulerAngles = Vector3.zero;
        
        Mesh mesh = new Mesh();
        mesh.vertices = pieceMesh.vertices;
        mesh.uv = pieceMesh.uv1;
        mesh.uv1 = pieceMesh.uv;
        mesh.triangles = pieceMesh.triangles;
        mesh.colors32 = shineColors;
        mesh.RecalculateBounds();

        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        go.AddComponent<MeshRenderer>().sharedMaterial = shineMaterial;

        // Red ramps from 0.1 to 0.9 over 0.5 s after a 0.25 s delay; the mesh and object are
        // destroyed when it ends.
        GKTween.Value(0.5f, 0.25f)
            .From(0.1f).To(0.9f).Target(transform).Ease(GKTween.Ease.linear)
            .Tags("jigsaw-game")
            .OnUpdate(f => {
                for (int i = 0; i < shineColors.Length; i++)
                {
                    shineColors[i].r = (byte) (f * 255);
                }
                mesh.colors32 = shineColors;
            })
            .OnFinal(() => {
                Destroy(mesh);
                Destroy(go);
            })
            .Start();
    }

    /// <summary>
    /// The meshes and any own material belong to this piece alone, so they are destroyed with it.
    /// </summary>
    void OnDestroy()
    {
        if (ownMaterial != null)
        {
            Destroy(ownMaterial);
            ownMaterial = null;
        }
        Destroy(pieceMesh);
        Destroy(sliceMesh);
        Destroy(shadowMesh);
    }
}
