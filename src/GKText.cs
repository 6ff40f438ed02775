/*
 * Renders a string as a mesh of textured quads from a bitmap font, using per-resolution settings
 * chosen through GKResolutionManager. Setting text or picking a resolution only queues the
 * component on GKRenderManager, and UpdateMesh rebuilds the geometry. SetResolution chooses the
 * settings entry, falling back to the manager's parent resolution when an entry is out of range or
 * lacks a font, then positions the transform and loads any missing font page textures. UpdateMesh
 * makes two passes over the text: the first resolves glyphs, inline colour codes, line breaks and
 * widths. The second emits one quad per visible glyph, plus optional shadow and outline copies,
 * with one submesh per font page used.
 */
using UnityEngine;
using System;
using System.Collections;

public class GKText : GKBase
{
    /// <summary>
    /// Style and per-resolution settings; SetResolution fills its runtime fields, which UpdateMesh
    /// then reads.
    /// </summary>
    public GKTextInfo info;

    [SerializeField] 
    protected string _text;
    public string text 
    { 
        get { return _text; }

        set
        {
            // A rebuild is queued only when the value changes and a resolution has already been
            // picked; before that, SetResolution's own queueing builds the stored text.
            if(_text != value)
            {
                _text = value;

                if(info != null && info.currentResolution != null)
                    GKRenderManager.instance.Add2CommitList(this);
            }
        }
    }

    /// <summary>
    /// Returns this so calls can be chained.
    /// </summary>
    public GKText SetText(string text)
    {
        this.text = text;
        return this;
    }

    private void OnEnable()
    {
        if(info != null)
            SetResolution(GKResolutionManager.resolution, -1);
    }

    public void SetResolution(int resolution, int defaultResolution = -1)
    {
        // && binds tighter than ||, so the last test is one whole clause: the same resolution is
        // skipped only while the colours, renderer, material and texture all still exist.
        if(info.resolutions == null || resolution < 0 || resolution == info.initializedResolution && _colors != null && _renderer != null && _renderer.sharedMaterial != null && _renderer.sharedMaterial.mainTexture != null)
            return;

        if(GKResolutionManager.instance == null)
            GKResolutionManager.Init();
        
        // An index beyond this text's entries falls back to the manager's parent resolution, e.g.
        // 2 entries, a request for 3 and parent 1 use entry 1. With no parent, nothing is set.
        if(info.resolutions.Length <= resolution)
        {
            if(GKResolutionManager.currentResolution == null || GKResolutionManager.currentResolution.parent < 0)
            {
                 return;
            }
            else
                resolution = GKResolutionManager.currentResolution.parent;
        }
              
        info.currentResolution = info.resolutions[resolution];
        
        if(!info.currentResolution.enabled)
        {
            // In edit mode the object stays active.
            if(GKResolutionManager.isPlaying)
                this.gameObject.SetActive(false);
            
            return;
        }

        // Recorded only after the enabled check, so a disabled entry is tried again on the next
        // call.
        info.initializedResolution = resolution;

        if(_renderer == null)
            _renderer = this.gameObject.GetComponent<MeshRenderer>() ?? this.gameObject.AddComponent<MeshRenderer>();

        // An existing shared mesh on the filter is reused. meshCreated marks meshes this component
        // made itself, which RecreateMesh may destroy.
        if(mesh == null)
        {
            MeshFilter meshFilter = this.gameObject.GetComponent<MeshFilter>() ?? this.gameObject.AddComponent<MeshFilter>();
            
            if(mesh != null)
                GameObject.Destroy(mesh);
          
            mesh = meshFilter.sharedMesh;

            if(mesh == null)
            {
                meshCreated = true;
                mesh = new Mesh();
                meshFilter.sharedMesh = mesh;
            }
        }
        
        // Font settings may come from a different entry than the position does. The current entry
        // is used when it has a font with a nonzero size; otherwise the parent resolution's entry
        // is used.
        if((info.currentResolution.font != null && info.currentResolution.font.size != 0) || GKResolutionManager.currentResolution == null || GKResolutionManager.currentResolution.parent < 0)
            info.resolutionData = info.currentResolution;
        else
            info.resolutionData = info.resolutions[GKResolutionManager.currentResolution.parent];
        
        // Without a usable font the mesh is emptied and nothing is queued.
        if(info.resolutionData.font == null || info.resolutionData.font.size == 0 || info.resolutionData.font.pages == null)
        {
            if(mesh != null)
                mesh.Clear();
            return;
        }

        // The Vector2 settings widen with z 0, so the transform's own depth is kept.
        Vector3 position = info.currentResolution.position + info.currentResolution.deltaPosition;
        position.z = transform.localPosition.z;

        transform.localPosition = position;
        
        for(int i = 0; i < info.resolutionData.font.pages.Length; i++)
        {
            // Pages with a material but no texture load it from Resources when the path starts
            // with Assets/Resources/. The path without those 17 characters is the key in
            // GKResources.atlasMaterials.
            if(info.resolutionData.font.pages[i].material != null && info.resolutionData.font.pages[i].material.mainTexture == null && info.resolutionData.font.pages[i].texturePath != null && info.resolutionData.font.pages[i].texturePath.IndexOf("Assets/Resources/") == 0)
            {
                string resourcePath = GKResources.GetResourcePath(info.resolutionData.font.pages[i].texturePath);
                Debug.Log("Loading: "+resourcePath+"  for: "+(transform.parent != null ? transform.parent.name : "")+"/"+name);
                info.resolutionData.font.pages[i].material.mainTexture = Resources.Load(resourcePath, typeof(Texture2D)) as Texture2D;
                GKResources.atlasMaterials[info.resolutionData.font.pages[i].texturePath.Substring(17)] = info.resolutionData.font.pages[i].material;
            }
        }
        
        GKRenderManager.instance.Add2CommitList(this);
    }

    /// <summary>
    /// Reports true for every point, regardless of glyph shapes.
    /// </summary>
    public override bool PointOpaque(float c, float r)
    {
        return true;
    }

    public void RecreateMesh()
    {
        // Only a mesh this component made is destroyed; a shared mesh taken from the filter is
        // left alone. In every case a new mesh then replaces it.
        if(meshCreated && mesh != null)
            GameObject.Destroy(mesh);
      
        MeshFilter meshFilter = this.gameObject.GetComponent<MeshFilter>() ?? this.gameObject.AddComponent<MeshFilter>();
        meshCreated = true;
        mesh = new Mesh();
        meshFilter.sharedMesh = mesh;
    }

    /// <summary>
    /// Rebuilds vertices, UVs, colours and per-page triangle lists from _text using resolutionData.
    /// An empty text, or one with nothing drawable, clears the mesh.
    /// </summary>
    public override void UpdateMesh()
    {
        if(info == null || gameObject == null) 
            return;
        
        GKTextResolutionsInfo res = info.resolutionData;

        if(res == null || res.font == null || res.font.size == 0)
            return;

        GKDataFont font = res.font;
        
        if(font == null || _text == null || _text.Length == 0 || font.chars == null)
        {
            if(mesh != null)
                mesh.Clear();

            return;
        }
        
        // Glyph lookups are built once per font object and cached on it: a Hashtable by id for
        // unicode fonts, otherwise a 256-slot array by code.
        if(font.unicode)
        {
            if(font.id2char == null)
            {
                font.id2char = new Hashtable();
                
                foreach(GKDataCharInfo ci in font.chars)
                    font.id2char[ci.id] = ci;
            }
        }
        else
        {   
            if(font.ascii2char == null)
            {
                font.ascii2char = new GKDataCharInfo[256];
                
                foreach(GKDataCharInfo ci in font.chars)
                    font.ascii2char[ci.id] = ci;
            }
        }
                
        // Font metrics are scaled by 0.01×fontSize, e.g. fontSize 1 and xAdvance 40 give an
        // advance 0.4 wide at charSpacing 1.
        float scale = 0.01f*res.fontSize;
        
        GKDataCharInfo[] charInfos = new GKDataCharInfo[_text.Length];
        Color32[] colors = new Color32[_text.Length];
        // Counts font pages that have at least one char, spaces included; each such page becomes a
        // material and a submesh.
        int numMaterials = 0;
        int[] charCounts = new int[font.pages.Length];
        // lines[i] marks the char that begins a new line; lineWidths holds one width per line in
        // order, one more than there are breaks.
        bool[] lines = new bool[_text.Length];
        // Per-char advance. It stays zero for colour codes, skipped chars and missing glyphs, and
        // the second pass adds it to x after each char.
        float[] charWidths = new float[_text.Length];
        float[] lineWidths = new float[_text.Length + 1];
        int lineCount = 0;
        
        int drawedChars = 0;
        float lineWidth = 0;
        float resultWidth = 0;
        // Height starts at one line, and each break adds one more.
        float resultHeight = font.lineHeight*res.lineHeight*scale;
        
        // lastSpace is the index of the latest space on the current line, and lastSpaceWidth is
        // the line width just before that space; word wrapping breaks there.
        int lastSpace = -1;
        float lastSpaceWidth = 0;
        float wordspace = 0;
        
        Color32 currentColor = new Color32(255, 255, 255, 255);
        GKDataCharInfo lastCharinfo = null;

        for(int i = 0; i < _text.Length; i++)
        {
            int charId = _text[i];
            
            // Inline colour code %cRRGGBB: it sets the tint for the following chars and is skipped
            // entirely. A %c not followed by six hex digits is drawn as plain text.
            if(charId == '%' && i+1 < _text.Length && _text[i+1] == 'c' && i+7 < _text.Length && Array.TrueForAll(_text.Substring(i+2, 6).ToCharArray(), Uri.IsHexDigit))
            {
                // E.g. %cFF8000 gives r 255, g 128, b 0. With the loop's own i++, the next char
                // read is at i+8.
                var colorStr = _text.Substring(i+2, 2);
                currentColor.r = byte.Parse(colorStr, System.Globalization.NumberStyles.HexNumber);

                colorStr = _text.Substring(i+4, 2);
                currentColor.g = byte.Parse(colorStr, System.Globalization.NumberStyles.HexNumber);

                colorStr = _text.Substring(i+6, 2);
                currentColor.b = byte.Parse(colorStr, System.Globalization.NumberStyles.HexNumber);

                currentColor.a = 255;

                i += 7;
                continue;
            }

            // Colour-code chars never reach this point, so their slots keep default values and get
            // no glyph or width.
            colors[i] = currentColor;

            // A non-unicode font lookup cannot go past 255, so such chars get no glyph and zero
            // width.
            if(!font.unicode && charId > 255)
                continue;

            // A code missing from the font gives null: the char takes no width and is not drawn.
            GKDataCharInfo charInfo = font.unicode ? font.id2char[charId] as GKDataCharInfo : font.ascii2char[charId];
            float charWidth = 0;
            
            if(charInfo != null)
            {
                charInfos[i] = charInfo;

                if(charCounts[charInfo.page] == 0)
                    numMaterials++;
                
                charCounts[charInfo.page]++;
                
                charWidth = charInfo.xAdvance*res.charSpacing*scale;

                // Spaces are not drawn, so only other glyphs count toward drawedChars and the
                // end-of-line overhang.
                if(charId != ' ')
                {
                    lastCharinfo = charInfo;
                    
                    drawedChars++;
                    
                    // Char wrapping: the char whose width would bring the line to maxWidth opens a
                    // new line, e.g. 1.8 plus 0.4 against 2.
                    if(res.maxWidth > 0 && !info.wrapByWord && lineWidth+charWidth >= res.maxWidth)
                    {
                        resultHeight += font.lineHeight*res.lineHeight*scale;
                        
                        if(resultWidth < lineWidth)
                            resultWidth = lineWidth;
                        
                        lines[i] = true;
                        lineWidths[lineCount++] = lineWidth;
                        
                        lastSpace = -1;
                        // The char's own width is added below, as for every char.
                        lineWidth = 0;
                    }
                }
                else
                {
                    // Remembered for the end-of-text word-wrap test, which has no current space of
                    // its own.
                    wordspace = charWidth;
                    
                    // Word wrapping is decided at spaces: once the line has reached maxWidth, it
                    // breaks at the previous space, which must not be at index 0. E.g. maxWidth 3,
                    // unit-width chars and "aa bb cc": the space at 5 finds width 5, so the break
                    // goes at 2, width 2 is recorded, and 5-2-1 leaves 2 for "bb".
                    if(res.maxWidth > 0 && lineWidth >= res.maxWidth && lastSpace > 0)
                    {
                        resultHeight += font.lineHeight*res.lineHeight*scale;
                        
                        if(resultWidth < lastSpaceWidth)
                            resultWidth = lastSpaceWidth;
                        
                        lines[lastSpace] = true;
                        lineWidths[lineCount++] = lastSpaceWidth;
                        
                        lastSpace = -1;
                        // Removes the text before the old space and the space itself, using the
                        // current space's width for it.
                        lineWidth = lineWidth-lastSpaceWidth-charWidth;
                    }
                    
                    // This space becomes the next break candidate, and the width before it is what
                    // the line records if it breaks here.
                    lastSpace = i;
                    lastSpaceWidth = lineWidth;
                }
            }
                
            if(_text[i] == '\n')
            {
                resultHeight += font.lineHeight*res.lineHeight*scale;
                
                // Adds the last glyph's overhang past its advance, so the line width covers the
                // glyph's full drawn extent.
                if(lastCharinfo != null)
                    lineWidth += (lastCharinfo.width-lastCharinfo.xAdvance)*res.charSpacing*scale;
                
                lastCharinfo = null;
                
                if(resultWidth < lineWidth)
                    resultWidth = lineWidth;
                
                lines[i] = true;
                lastSpace = -1;
                lineWidths[lineCount++] = lineWidth;
                lineWidth = 0;
            }
            
            lineWidth += charWidth;
            charWidths[i] = charWidth;
        }
        
        // The last word has no space after it, so the same word-wrap test runs once more; in the
        // example above, "cc" breaks at 5.
        if(res.maxWidth > 0 && lineWidth >= res.maxWidth && lastSpace > 0)
        {
            resultHeight += font.lineHeight*res.lineHeight*scale;
            
            if(resultWidth < lastSpaceWidth)
                resultWidth = lastSpaceWidth;
            
            lines[lastSpace] = true;
            lineWidths[lineCount++] = lastSpaceWidth;
            
            lastSpace = -1;
            lineWidth = lineWidth-lastSpaceWidth-wordspace;
        }
        
        if(lastCharinfo != null)
            lineWidth += (lastCharinfo.width-lastCharinfo.xAdvance)*res.charSpacing*scale; // last char width correction
        
        if(resultWidth < lineWidth)
            resultWidth = lineWidth;
        
        lineWidths[lineCount++] = lineWidth;
        
        // Only spaces, colour codes or missing glyphs: there is nothing to draw.
        if(drawedChars == 0)
        {
            if(mesh != null)
                mesh.Clear();

            return;
        }

        Material[] materials = new Material[numMaterials];
        int[] materialId = new int[font.pages.Length];
        int j = 0;
        
        // Compacts used pages into consecutive material slots. With pages 0 and 2 used, materials
        // become [page 0, page 2] and materialId[2] = 1, and charCounts is rewritten in place,
        // which works because j never passes k.
        for(int k = 0; k < font.pages.Length; k++)
        {
            if(charCounts[k] > 0)
            {
                materials[j] = font.pages[k].material;
                materialId[k] = j;
                charCounts[j] = charCounts[k];
                j++;
            }
        }
        
        // Four vertices per glyph, four more for a shadow and 32 for the eight outline copies; the
        // triangle lists take 6, 6 and 48 indices per glyph to match.
        Vector3[] outputVertices = new Vector3[drawedChars*4+(info.shadow ? drawedChars*4 : 0)+(info.outline ? drawedChars*4*8 : 0)];
        Vector2[] uvs = new Vector2[outputVertices.Length];
        Color32[] outputColors = new Color32[outputVertices.Length];
        
        int[][] triangles = new int[numMaterials][];
        int[] tris = new int[numMaterials];
        
        for(int i = 0; i < numMaterials; i++)
            triangles[i] = new int[charCounts[i]*(6+(info.shadow ? 6 : 0)+(info.outline ? 48 : 0))];
        
        // The offset is the block's top-left corner: y runs up and lines are laid downward from
        // it. The default centres the block, UpperLeft puts the first line's top at the origin,
        // and LowerLeft moves it up by the full height.
        Vector3 offsetPosition = new Vector3(-resultWidth/2, resultHeight/2, 0);
        
        offsetPosition.x = Mathf.RoundToInt(offsetPosition.x*100)/100f;
        offsetPosition.y = Mathf.RoundToInt(offsetPosition.y*100)/100f;
        
        switch(info.anchore)
        {
            case TextAnchor.UpperLeft: 
                offsetPosition = Vector3.zero; 
                break;

            case TextAnchor.UpperCenter: 
                offsetPosition.y = 0; 
                break;

            case TextAnchor.UpperRight: 
                offsetPosition = new Vector3(-resultWidth, 0, 0); 
                break;

            case TextAnchor.MiddleLeft: 
                offsetPosition.x = 0; 
                break;

            case TextAnchor.MiddleCenter: 
                break;

            case TextAnchor.MiddleRight: 
                offsetPosition.x = -resultWidth; 
                break;

            case TextAnchor.LowerLeft: 
                offsetPosition = new Vector3(0, resultHeight, 0); 
                break;

            case TextAnchor.LowerCenter: 
                offsetPosition.y = resultHeight; 
                break;

            case TextAnchor.LowerRight: 
                offsetPosition = new Vector3(-resultWidth, resultHeight);
                break;
        }
        
        offsetPosition.x -= font.xoffset*scale; // left position fix
        offsetPosition.y -= font.yoffset*scale; // top position fix
        
        float dist = 0;
        float dist0 = 0;
        
        if(info.outline)
        {
            // Axis-aligned outline copies shift by outlineWidth×scale, and diagonal ones by that
            // over √2 on each axis, so all eight lie the same distance away. E.g. width 2 and
            // scale 0.01 give 0.02 and about 0.0141.
            dist = Mathf.Sqrt(res.outlineWidth*scale*res.outlineWidth*scale*0.5f);
            dist0 = res.outlineWidth*scale;
        }
        
        Vector3 charPosition = offsetPosition;
        int newVerticesCount = 0;
        j = 0;
        
        // j indexes lineWidths; the first line is aligned here, and each later line at its break.
        switch(info.align)
        {
            case TextAlignment.Right: 
                charPosition.x += resultWidth-lineWidths[j]; 
                break;
                
            case TextAlignment.Center: 
                charPosition.x += (resultWidth-lineWidths[j])/2; 
                break;
        }
        
        for(int i = 0; i < _text.Length; i++)   //遍历每个字符
        {
            if(lines[i])//如果该字符为换行符
            {
                // Each line starts back at the block's left edge before alignment is applied again
                // with that line's width.
                charPosition.x = offsetPosition.x;
                charPosition.y -= font.lineHeight*res.lineHeight*scale; //y坐标减去一行的高度
                charPosition.y = Mathf.RoundToInt(charPosition.y*100)/100f;  //保留2位小数
                
                j++;    //换行符索引增加1
                
                switch(info.align)  //根据文字对齐方式调整
                {
                    case TextAlignment.Right: 
                        charPosition.x += resultWidth-lineWidths[j]; 
                        break;
                        
                    case TextAlignment.Center: 
                        charPosition.x += (resultWidth-lineWidths[j])/2; 
                        break;
                }
                
                // A word-wrap space is neither drawn nor advanced, so the next line starts flush.
                if(_text[i] == ' ') //如果换行符为空格则跳过
                    continue;
                
                while(i < _text.Length && _text[i] == ' ')
                    i++;
                
                if(i == _text.Length)
                    continue;
            }
            
            GKDataCharInfo charInfo = charInfos[i];
            
            if(charInfo == null)    //对应字符对应的配置项为空，则该字符不存在
                continue;
            
            if(charInfo.id != ' ')  //当前字符为非空格
            {
                int p = materialId[charInfo.page];//字符对应的图集索引
                int t = tris[p];
                int[] trs = triangles[p];
                
                var col = colors[i];
                
                // Vertex colours multiply the top or bottom gradient by the inline colour, e.g.
                // top (255,128,0) times (128,255,255) gives (128,128,0). Alpha comes from the
                // gradient alone.
                var topColor = new Color32((byte)(info.topColor.r*col.r/255), (byte)(info.topColor.g*col.g/255), (byte)(info.topColor.b*col.b/255), info.topColor.a);
                var bottomColor = new Color32((byte)(info.bottomColor.r*col.r/255), (byte)(info.bottomColor.g*col.g/255), (byte)(info.bottomColor.b*col.b/255), info.bottomColor.a);
                
                // Each glyph origin is rounded to 0.01 units.
                var charpos = new Vector3(Mathf.RoundToInt(100*charPosition.x)/100f, Mathf.RoundToInt(100*charPosition.y)/100f, charPosition.z);
                
                int firstVertex = newVerticesCount;

                uvs[newVerticesCount] = charInfo.uv0; //基于4个顶点的图片UV坐标
                uvs[newVerticesCount+1] = charInfo.uv1;
                uvs[newVerticesCount+2] = charInfo.uv2;
                uvs[newVerticesCount+3] = charInfo.uv3;
                
                // Quad corners go in the order top-left, top-right, bottom-left, bottom-right,
                // with y going down by the height; triangles (0,1,2) and (1,3,2) cover the quad.
                outputVertices[newVerticesCount] = charpos + scale * new Vector3(charInfo.xOffset, charInfo.yOffset);
                outputVertices[newVerticesCount+1] = charpos + scale * new Vector3(charInfo.width+charInfo.xOffset, charInfo.yOffset);
                outputVertices[newVerticesCount+2] = charpos + scale * new Vector3(charInfo.xOffset, -charInfo.height+charInfo.yOffset);    //左下
                outputVertices[newVerticesCount+3] = charpos + scale * new Vector3(charInfo.width+charInfo.xOffset, -charInfo.height+charInfo.yOffset); //右下
                
                outputColors[newVerticesCount] = topColor;
                outputColors[newVerticesCount+1] = topColor;
                outputColors[newVerticesCount+2] = bottomColor;
                outputColors[newVerticesCount+3] = bottomColor;
                
                newVerticesCount += 4;
                
                if(info.shadow) //渲染阴影，复制1份
                {
                    // The y of the bias is negated so a positive value moves the shadow down; the
                    // default (1,1,0) at scale 0.01 gives (0.01,-0.01).
                    var bias = res.shadowBias*scale;
                    bias.y = -bias.y;
                    
                    uvs[newVerticesCount] = charInfo.uv0;
                    uvs[newVerticesCount+1] = charInfo.uv1;
                    uvs[newVerticesCount+2] = charInfo.uv2;
                    uvs[newVerticesCount+3] = charInfo.uv3;
                    
                    outputVertices[newVerticesCount] = outputVertices[firstVertex]+bias;
                    outputVertices[newVerticesCount+1] = outputVertices[firstVertex+1]+bias;
                    outputVertices[newVerticesCount+2] = outputVertices[firstVertex+2]+bias;
                    outputVertices[newVerticesCount+3] = outputVertices[firstVertex+3]+bias;
                    
                    outputColors[newVerticesCount] = info.shadowColor;
                    outputColors[newVerticesCount+1] = info.shadowColor;
                    outputColors[newVerticesCount+2] = info.shadowColor;
                    outputColors[newVerticesCount+3] = info.shadowColor;
                    
                    // Shadow and outline indices are written before the glyph's own, so within the
                    // same submesh the glyph comes last and is drawn over them.
                    trs[t++] = newVerticesCount;
                    trs[t++] = newVerticesCount+1;
                    trs[t++] = newVerticesCount+2;
                    
                    trs[t++] = newVerticesCount+1;
                    trs[t++] = newVerticesCount+3;
                    trs[t++] = newVerticesCount+2;
                    
                    newVerticesCount += 4;
                }
                
                if(info.outline)
                {
                    // Eight copies, one per neighbouring direction, skipping the centre.
                    for(int deltaX = -1; deltaX < 2; deltaX++)
                        for(int deltaY = -1; deltaY < 2; deltaY++)
                        {
                            if(deltaY == 0 && deltaX == 0)
                                continue;
                            
                            var delta = deltaX == 0 || deltaY == 0 ? new Vector3(deltaX*dist0, deltaY*dist0) : new Vector3(deltaX*dist, deltaY*dist);
                            
                            uvs[newVerticesCount] = charInfo.uv0;
                            uvs[newVerticesCount+1] = charInfo.uv1;
                            uvs[newVerticesCount+2] = charInfo.uv2;
                            uvs[newVerticesCount+3] = charInfo.uv3;
                            
                            outputVertices[newVerticesCount] = outputVertices[firstVertex]+delta;
                            outputVertices[newVerticesCount+1] = outputVertices[firstVertex+1]+delta;
                            outputVertices[newVerticesCount+2] = outputVertices[firstVertex+2]+delta;
                            outputVertices[newVerticesCount+3] = outputVertices[firstVertex+3]+delta;
                            
                            outputColors[newVerticesCount] = info.outlineColor;
                            outputColors[newVerticesCount+1] = info.outlineColor;
                            outputColors[newVerticesCount+2] = info.outlineColor;
                            outputColors[newVerticesCount+3] = info.outlineColor;
                            
                            trs[t++] = newVerticesCount;
                            trs[t++] = newVerticesCount+1;
                            trs[t++] = newVerticesCount+2;
                            
                            trs[t++] = newVerticesCount+1;
                            trs[t++] = newVerticesCount+3;
                            trs[t++] = newVerticesCount+2;
                            
                            newVerticesCount += 4;
                        }
                }
                
                trs[t++] = firstVertex;
                trs[t++] = firstVertex+1;
                trs[t++] = firstVertex+2;

                trs[t++] = firstVertex+1;
                trs[t++] = firstVertex+3;
                trs[t++] = firstVertex+2;
                
                tris[p] = t;
            }
            
            // The advance uses the first pass's width, so missing glyphs and colour codes add
            // nothing.
            charPosition.x += charWidths[i];
        }
        
        // A mesh still missing at this point is created and assigned through MeshFilter.mesh.
        if(mesh == null)
        {
            mesh = new Mesh();
            (this.gameObject.GetComponent<MeshFilter>() ?? this.gameObject.AddComponent<MeshFilter>()).mesh = mesh;
        }

        // Every vertex's alpha is replaced by the first vertex's alpha times _opacity, e.g. 255
        // and 0.5 give 127 after the byte cast, so shadow and bottom alphas are not kept apart.
        _colors = outputColors;
        _color = outputColors[0];

        for(int i = 0; i < _colors.Length; i++)
            _colors[i].a = (byte)(_color.a*_opacity);

        mesh.Clear();
        mesh.vertices = outputVertices;
        mesh.uv = uvs;
        mesh.colors32 = _colors;
        
        // Shadow and outline triangles already sit inside each page's list, so only the first
        // numMaterials submeshes are filled, in the same order as materials.
        mesh.subMeshCount = numMaterials+(info.shadow ? numMaterials : 0)+(info.outline ? numMaterials*8 : 0);

        int submesh = 0;
        
        for(int i = 0; i < numMaterials; i++)
            mesh.SetTriangles(triangles[i], submesh+i);
        
        submesh += numMaterials;
        
        if(_renderer == null)
            _renderer = renderer ?? this.gameObject.AddComponent<MeshRenderer>();

        // The slot order matches the submesh order set above.
        _renderer.sharedMaterials = materials;
        
        // A button text fits an existing BoxCollider to the mesh bounds scaled by buttonScale; no
        // collider is added.
        if(info.button)
        {
            BoxCollider coll = GetComponent<BoxCollider>();
            
            if(coll != null)
            {
                coll.center = mesh.bounds.center;
                coll.size = new Vector3(mesh.bounds.size.x*info.buttonScale.x, mesh.bounds.size.y*info.buttonScale.y, mesh.bounds.size.z);
            }
        }
    }
}
