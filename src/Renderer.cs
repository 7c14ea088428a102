/*
 * Draws the game board, cursor, placement effects and menus with XNA, either as flat colored
 * sprites or as a 3D model scene with a bloom glow. On the 3D path, each frame draws the normal
 * scene into a full-size target and only the glowing parts into a 400 by 300 target. That glow
 * target is blurred in four separable passes, then the scene is copied to the screen and the
 * blurred glow is added on top twice. Grid contents, cursor state, board size and the current turn
 * are read from the shared logic object every frame. SetDevice, LoadContent, Initialize and Reset
 * must run in that order before Draw and the Notify methods are used.
 */
using System.Collections.Generic;
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace Connexus
{
/// <summary>
/// Single shared instance reached through Get. The private constructor leaves every field unset, so
/// the device must be supplied before LoadContent builds the sprite batch, effects and render
/// targets from it. Reset sizes every grid-based buffer from the logic object that Initialize
/// stores.
/// </summary>
public class Renderer
{
    public const int ViewWidth = 800;
    public const int ViewHeight = 600;
    public const bool IsFullScreen = false;
    /// <summary>
    /// Five trails are spread evenly around the outline: trail i starts at fraction 0.2 * i of the
    /// loop and moves TrailSpeed loops per second, so one lap takes two seconds.
    /// </summary>
    float TrailOffset = .2f;
    /// <summary>
    /// Fraction of the outline each trail covers, split over TrailVertexCount - 1 = 8 segments of
    /// 0.015625 each.
    /// </summary>
    float TrailLength = .125f;
    float TrailSpeed = .5f;
    /// <summary>
    /// Twelve outline corners plus a repeat of the first point, so walking indices 0 to 12 closes
    /// the loop.
    /// </summary>
    const int PieceVertexCount = 13;
    /// <summary>
    /// Four corners of a single cell plus the closing repeat of the first.
    /// </summary>
    const int NodeVertexCount = 5;
    const int TrailCount = 5;
    const int TrailVertexCount = 9;
    /// <summary>
    /// The tile chart is cut into 12 columns, one per grid state value, and 2 rows: row 0 holds the
    /// normal tiles and row 1 the glow tiles.
    /// </summary>
    const int TileChartWidth = 12;
    const int TileChartHeight = 2;
    /// <summary>
    /// Scale of the player's glow color and the amount of white added at each trail head; both fall
    /// linearly to zero at the tail.
    /// </summary>
    float TrailColorMod = 1f;
    float TrailWhiteMod = .2f;
    /// <summary>
    /// Seconds a node creation effect stays in the list; it is dropped once this time has passed.
    /// </summary>
    const float NodeCreationDuration = .3f;
    const float NodeCreationMaxRange = 1f;
    const float NodeCreationHighSlope = 15f;
    const float NodeCreationLowSlope = .2f;
    const float AmbientLight = .25f;
    const float Specular = .3f;
    const float Diffuse = .3f;
    const float PulseFrequency = 1f;
    const float TitleCameraFOV = 45f;
    /// <summary>
    /// Size of the two glow targets. Blurring at this reduced size and stretching the result over
    /// FullScreenRect widens the blur on screen.
    /// </summary>
    const int TargetWidth = 400;
    const int TargetHeight = 300;
    const bool FullScreenEffect = true;

    /// <summary>
    /// Title image rectangle as fractions of the width and height of the target it is drawn into.
    /// </summary>
    const float TitleLeft = .1f;
    const float TitleRight = .9f;
    const float TitleTop = .16f;
    const float TitleBottom = .36f;
    /// <summary>
    /// Camera elevation in degrees above the board plane, and its distance from the look-at point.
    /// </summary>
    const float CameraTilt = 70f;
    const float CameraDistance = 30f;
    const float CameraNearClip = 1f;
    const float CameraFarClip = 100f;
    const float CameraSlide = .1f;
    const float CameraTiltRange = .5f;

    private static Renderer Self = null;

    /// <summary>
    /// Creates the instance on the first call and returns that same instance on every later call.
    /// </summary>
    public static Renderer Get()
    {
        if (Self == null)
        {
            Self = new Renderer();
        }

        return Self;
    }

    private Renderer() { }

    /* Interface Data */
    Logic Logic;
    GraphicsDevice Device;
    SpriteBatch Sprites;
    Texture2D TileTex;
    Texture2D TileTexDebug;
    Color ClearColor;

    //*****************************************/
    // Cursor Draw Data
    //*****************************************/

    /* Position and render data */
    public bool CursorVisible = false;
    BasicEffect CursorEffect;
    /// <summary>
    /// One vertex array per trail with TrailVertexCount points each; index 0 is the trail head.
    /// </summary>
    VertexPositionColor[][] CursorData;
    /// <summary>
    /// Outline points indexed by piece type, rotation 0 to 3, and vertex. Rotation 0 is written out
    /// by hand and the other three are derived from it in InitCursor.
    /// </summary>
    VertexPositionColor[, ,] PieceData;
    VertexPositionColor[] SuperNodeData;
    /// <summary>
    /// Head position of each trail as a fraction in [0, 1) of the outline.
    /// </summary>
    float[] TrailProgress;
    /// <summary>
    /// Cursor state the trails are currently drawn at. LastY is stored negated to match the board's
    /// downward Y axis.
    /// </summary>
    int LastX = 0;
    int LastY = 0;
    int LastRotation = 0;
    int LastPiece = 0;
    bool LastSuperNode = true;
    int LastPlayer = 0;
    /// <summary>
    /// True while the trails blend from the Last* cursor state to the current one.
    /// </summary>
    bool Transitioning = false;
    /// <summary>
    /// The trail head takes TransitionDuration to move. Each later vertex starts later, the tail by
    /// TransitionTrailDelay, so a whole blend lasts the sum of the two.
    /// </summary>
    public float TransitionDuration = .1f;
    public float TransitionTrailDelay = .1f;
    float TransitionStartTime = 0f;

    //*****************************************/
    // Tile Draw Data
    //*****************************************/

    /* Position and render data */
    BasicEffect TileEffect;
    /// <summary>
    /// Four vertices per grid cell, textured from chart row 0. GlowData has the same layout but is
    /// textured from row 1; both share TileIndices.
    /// </summary>
    VertexPositionNormalTexture[] TileData;
    VertexPositionNormalTexture[] GlowData;
    short[] TileIndices;
    Texture2D TileChart;

    //*****************************************/
    // Creation Data
    //*****************************************/

    /* Position and render data */
    Effect ShapeShiftEffect;
    /// <summary>
    /// A 5 by 5 unit quad for the placement effect. It is large enough to cover any piece outline,
    /// since outlines span -2.5 to 2.5.
    /// </summary>
    VertexPositionTexture[] CreationData;
    Texture2D[] CreationTextures;
    Vector3 CreationPos;
    short[] CreationIndices;
    /// <summary>
    /// Game time in seconds of the last piece placement. It drives the placement effect's alpha and
    /// the delayed tile refresh.
    /// </summary>
    float LastCreationTime;

    //*****************************************/
    // Node Creation Data
    //*****************************************/

    // Usage data
    Model NodeCreationModel;
    Effect NodeCreationEffect;
    Matrix[] NodeCreationTransforms;
    /// <summary>
    /// Grid snapshots from the previous scan in DrawNodeCreation. Comparing them with the current
    /// grid picks out newly lit or newly placed nodes.
    /// </summary>
    int[,] PreviousPowerGrid;
    int[,] PreviousStateGrid;

    // NewNode Data
    class NodeCreationData
    {
        public Vector3 Position;
        public float CreatedTime;
        public int PlayerCreated;
    }

    /// <summary>
    /// Expired entries are collected in NodesToRemoveList during the loop and removed afterwards,
    /// because a List cannot be changed inside its own foreach.
    /// </summary>
    List<NodeCreationData> NodeCreationList;
    List<NodeCreationData> NodesToRemoveList;

    /* Model Draw Data */
    Matrix ViewMatrix;
    Matrix ProjMatrix;
    Matrix CreationWorldMatrix;
    /// <summary>
    /// Extra transform applied after each model's translation. It is identity on the board and a 45
    /// degree Z rotation on the title screen.
    /// </summary>
    Matrix NodeWorldMatrix;
    Matrix WorldViewProjection;

    /* Models */
    Model NodeModel;
    Model SuperNodeModel;
    Model CoreModel;

    /* Effects */
    BasicEffect SuperEffect;
    BasicEffect CoreEffect;
    BasicEffect NodeEffect;
    BasicEffect PinEffect;

    /* Model transforms */
    Matrix[] NodeTransforms;
    Matrix[] SuperNodeTransforms;
    Matrix[] CoreTransforms;

    /* Title Screen Camera */
    Vector3 TitleCameraLookAt;
    /// <summary>
    /// Fixed title camera placement, set in LoadContent and used by UpdateTitleCamera.
    /// </summary>
    Vector3 TitleCameraPos;

    //*****************************************/
    // Blur Data
    //*****************************************/

    /*Blur Data */
    float LargeBlur = 2f;
    /// <summary>
    /// LargeBlur and SmallBlur are the spreads used for the two blur shaders. BlurAmount holds
    /// whichever one ComputeGaussian is currently working with.
    /// </summary>
    float SmallBlur = 1f;
    float BlurAmount = 1f;
    Effect GaussianBlur;
    Effect Blur2;
    /// <summary>
    /// BackBuffer holds the full-size normal scene. Target1 and Target2 take turns as source and
    /// destination for the glow passes, and MenuTarget receives menus drawn during a glow pass.
    /// </summary>
    RenderTarget2D BackBuffer;
    RenderTarget2D Target1;
    RenderTarget2D Target2;
    RenderTarget2D MenuTarget;
    /// <summary>
    /// TargetTexture refers to the source target of the current blur pass. MenuFullScreenTexture
    /// refers to the menu target.
    /// </summary>
    Texture2D TargetTexture;
    Texture2D MenuFullScreenTexture;
    Rectangle FullScreenRect;
    Rectangle TargetRect;
    /// <summary>
    /// Per-sample texture coordinate offsets for the two blur shaders, horizontal (X) and vertical
    /// (Y).
    /// </summary>
    Vector2[] LargeOffsetX;
    Vector2[] LargeOffsetY;
    Vector2[] SmallOffsetX;
    Vector2[] SmallOffsetY;

    //*****************************************/
    // Glow Data
    //*****************************************/

    /* Glow Color Data */
    Vector3 OldColor;
    /// <summary>
    /// The glow tint blends from OldColor to NewColor over ColorChangeDuration seconds, starting at
    /// ColorChangeTime. TempColor and CurrentColor hold the result for the current frame.
    /// </summary>
    Vector3 NewColor;
    Vector3 TempColor;
    Color CurrentColor;
    float ColorChangeDuration = .5f;
    float ColorChangeTime;

    //*****************************************/
    // Title Screen
    //*****************************************/

    /* Title Screen Data */
    Texture2D TitleTex;

    //*****************************************/
    // Sprite-based Renderer Info
    //*****************************************/

    /* Board Data */
    Vector2 ViewportSize;
    /// <summary>
    /// Sprite layout in pixels, computed in Reset.
    /// </summary>
    Vector2 PixelOffset;
    Vector2 GridOffset;
    Vector2 PixelSize;
    int GridWidth;
    int GridHeight;
    float Padding = .2f;

    /* Color palette data */
    public Color[] Palette;
    /// <summary>
    /// StaticPalette holds the base colors. Palette is the working copy that pulsing and
    /// highlighting overwrite, so each frame recomputes from unchanged base values.
    /// </summary>
    public Color[] StaticPalette;
    int StaticPaletteSize = 24;

    Rectangle DestRect;
    /// <summary>
    /// Set when a placement changes the grid. Tile texture coordinates are rebuilt once
    /// TileUpdateDelay seconds have passed since LastCreationTime.
    /// </summary>
    bool VertexBufferOutdated = true;
    float TileUpdateDelay = .25f;
    /// <summary>
    /// Seconds over which the placement effect's alpha rises from 0 to 1.
    /// </summary>
    float CreationDuration = .5f;

    /// <summary>
    /// Loads every texture, model and shader and sizes each model's bone transform array. It also
    /// sets the shader parameters that stay fixed, then builds the model effects, palette and
    /// render targets. Device must already be set.
    /// </summary>
    public void LoadContent(ContentManager content)
    {
        ClearColor = Color.Black;
        Sprites = new SpriteBatch(Device);
        TileTex = content.Load<Texture2D>("Textures\\White");
        TileTexDebug = content.Load<Texture2D>("Textures\\BevelBoxBorder");
        TitleTex = content.Load<Texture2D>("Textures\\Title");
        TileChart = content.Load<Texture2D>("Textures\\TileChart");
        NodeModel = content.Load<Model>("Models\\Node");
        SuperNodeModel = content.Load<Model>("Models\\SuperNode");
        CoreModel = content.Load<Model>("Models\\Core");
        NodeCreationModel = content.Load<Model>("Models\\Creation");
        NodeTransforms = new Matrix[NodeModel.Bones.Count];
        SuperNodeTransforms = new Matrix[SuperNodeModel.Bones.Count];
        CoreTransforms = new Matrix[CoreModel.Bones.Count];
        NodeCreationTransforms = new Matrix[NodeCreationModel.Bones.Count];
        GaussianBlur = content.Load<Effect>("Shaders\\GaussianBlur");
        Blur2 = content.Load<Effect>("Shaders\\SmallBlur");
        NodeCreationEffect = content.Load<Effect>("Shaders\\NodeCreation");

        // Fixed creation effect parameters. Alpha and PrimaryColor are overwritten for each node
        // in DrawNodeCreation.
        Texture2D NodeCreation = content.Load<Texture2D>("Textures\\NodeCreation");
        NodeCreationEffect.Parameters["DiffuseTex"].SetValue(NodeCreation);
        NodeCreationEffect.Parameters["Alpha"].SetValue(.5f);
        NodeCreationEffect.Parameters["MaxRange"].SetValue(NodeCreationMaxRange);
        NodeCreationEffect.Parameters["HighSlope"].SetValue(NodeCreationHighSlope);
        NodeCreationEffect.Parameters["LowSlope"].SetValue(NodeCreationLowSlope);
        NodeCreationEffect.Parameters["PrimaryColor"].SetValue(new Vector4(1f, 0f, 0f, 1f));

        ShapeShiftEffect = content.Load<Effect>("Shaders\\ShapeShifter");
        // One height field per piece type, loaded as Piece0Creation, Piece1Creation and so on.
        // NotifyPiecePlaced selects the one for the placed piece.
        CreationTextures = new Texture2D[Logic.PieceCount];
        for (int i = 0; i < Logic.PieceCount; i++)
        {
            String AssetName = "Textures\\Piece";
            AssetName += i.ToString();
            AssetName += "Creation";
            CreationTextures[i] = content.Load<Texture2D>(AssetName);
        }
        ShapeShiftEffect.Parameters["HeightField"].SetValue(CreationTextures[0]);
        Texture2D Profile = content.Load<Texture2D>("Textures\\CreationProfile");
        ShapeShiftEffect.Parameters["Profile"].SetValue(Profile);
        ShapeShiftEffect.Parameters["Alpha"].SetValue(.5f);
        ShapeShiftEffect.Parameters["Range"].SetValue(1f);

        ViewportSize.X = Device.Viewport.Width;
        ViewportSize.Y = Device.Viewport.Height;

        TitleCameraPos = new Vector3(-2.55f, -6.731f, 19.458f);
        TitleCameraLookAt = new Vector3(-2.55f, -2.301f, 0f);

        // InitModels needs NodeCreationEffect, which is loaded above. InitFullScreenEffects
        // creates Target1 before computing blur offsets from its size.
        InitModels();
        InitPalette();
        InitFullScreenEffects();
    }

    /// <summary>
    /// Disposes each render target that exists. InitFullScreenEffects also calls this before it
    /// creates new targets.
    /// </summary>
    public void UnloadContent()
    {
        if (TargetTexture != null)
            TargetTexture.Dispose();
        if (Target1 != null)
            Target1.Dispose();
        if (Target2 != null)
            Target2.Dispose();
        if (MenuTarget != null)
            MenuTarget.Dispose();
        if (MenuFullScreenTexture != null)
            MenuFullScreenTexture.Dispose();
        if (BackBuffer != null)
            BackBuffer.Dispose();
    }

    /// <summary>
    /// Must be called before LoadContent, which builds everything from this device.
    /// </summary>
    public void SetDevice(GraphicsDevice device)
    {
        Device = device;
    }

    /// <summary>
    /// Stores the logic object and rebuilds both palettes from their defaults, replacing any
    /// earlier SetPlayerColor choices. The glow tint starts at the current player's glow entry with
    /// nothing to blend.
    /// </summary>
    public void Initialize(Logic logic)
    {
        this.Logic = logic;
        InitPalette();
        OldColor = Utilities.ColorToVec3(Palette[this.Logic.PowerOffset + this.Logic.CurrentTurn]);
        NewColor = Utilities.ColorToVec3(Palette[this.Logic.PowerOffset + this.Logic.CurrentTurn]);
    }

    /// <summary>
    /// Rebuilds all per-round state from the logic's grid size: sprite layout, camera matrices,
    /// tile and cursor buffers, effects, render targets and palette. It reads Logic and Palette, so
    /// Initialize must have run first.
    /// </summary>
    public void Reset()
    {
        ViewportSize.X = Device.Viewport.Width;
        ViewportSize.Y = Device.Viewport.Height;

        GridWidth = Logic.GridWidth;
        GridHeight = Logic.GridHeight;

        // For an 800 by 600 viewport and a 10 by 8 grid: min(floor(800 / 11) = 72, floor(600 / 9)
        // = 66) gives 66-pixel squares. The +1 on each axis leaves one square of border.
        int DestSquareSize = (int)Math.Min(Math.Floor(ViewportSize.X / (GridWidth + 1)), Math.Floor(ViewportSize.Y / (GridHeight + 1)));
        // (int)(66 * 0.2) = 13 pixels of gap, so each tile is 53 pixels wide and tiles are spaced
        // 66 apart through PixelOffset.
        int Empty = (int)(DestSquareSize * Padding);
        PixelSize = new Vector2(DestSquareSize - Empty, DestSquareSize - Empty);
        // Centers the board. X = (66 + 800 - 726 + 13) / 2 = 76.5, and the last column ends at
        // 76.5 + 9 * 66 + 53 = 723.5, leaving 76.5 pixels on each side.
        GridOffset = new Vector2((float)(DestSquareSize + ViewportSize.X - (GridWidth + 1) * DestSquareSize + Empty), (float)(DestSquareSize + ViewportSize.Y - (GridHeight + 1) * DestSquareSize + Empty)) / 2;
        PixelOffset = new Vector2(Empty, Empty) + PixelSize;

        DestRect = new Rectangle();
        DestRect.Width = (int)PixelSize.X;
        DestRect.Height = (int)PixelSize.Y;

        Vector3 CameraPos = Vector3.Zero;
        // Puts the camera on a circle of radius 30 at 70 degrees: Y = -cos70 * 30 ≈ -10.26 and Z =
        // sin70 * 30 ≈ 28.19, so it looks forward along +Y and down onto the board.
        CameraPos.Y = -(float)Math.Cos(MathHelper.ToRadians(CameraTilt)) * CameraDistance;
        CameraPos.Z = (float)Math.Sin(MathHelper.ToRadians(CameraTilt)) * CameraDistance;

        // Cell (x, y) sits at world (x, -y), so a 10 by 8 board is centered at (4.5, -3.5). The
        // extra -0.1 * GridHeight (-0.8 here) moves both camera and look-at point further down the
        // board.
        CameraPos.X = (GridWidth - 1) / 2f;
        CameraPos.Y += -((GridHeight - 1) / 2f) - .1f * GridHeight;

        ViewMatrix = Matrix.CreateLookAt(CameraPos, new Vector3((GridWidth - 1) / 2f, -((GridHeight - 1) / 2f) - .1f * GridHeight, 0), Vector3.UnitY);
        // The projection width is the viewport counted in cells, divided by the camera distance,
        // so at the near plane of 1 one board cell covers about one destination square.
        float AspectR = ViewportSize.X / DestSquareSize / CameraDistance;
        float AspectV = ViewportSize.Y / DestSquareSize / CameraDistance;
        ProjMatrix = Matrix.CreatePerspective(AspectR, AspectV, CameraNearClip, CameraFarClip);

        // Moves the creation quad 1000 units out on each axis, beyond the far clip distance of
        // 100, so nothing shows until NotifyPiecePlaced positions it.
        CreationWorldMatrix = Matrix.Identity;
        CreationWorldMatrix.Translation = Vector3.One * 1000f;

        NodeWorldMatrix = Matrix.Identity;

        // New lists and zero-filled previous grids, so the first DrawNodeCreation scan compares
        // the grid against all-zero arrays.
        NodeCreationList = new List<NodeCreationData>();
        NodesToRemoveList = new List<NodeCreationData>();
        PreviousPowerGrid = new int[GridWidth, GridHeight];
        PreviousStateGrid = new int[GridWidth, GridHeight];

        VertexBufferOutdated = true;
        OldColor = Utilities.ColorToVec3(Palette[this.Logic.PowerOffset + this.Logic.CurrentTurn]);
        NewColor = Utilities.ColorToVec3(Palette[this.Logic.PowerOffset + this.Logic.CurrentTurn]);

        // InitCursor, InitTiles and InitModels copy ViewMatrix and ProjMatrix into their effects,
        // so the matrices must be set above first.
        InitCursor();
        InitTiles();
        InitModels();
        InitFullScreenEffects();
        // ResetPalette ends by tinting the highlight entries from entry 0; the next call rebuilds
        // them tinted from entry 1 instead.
        ResetPalette();
        SetHighlightColor(1);
    }

    /// <summary>
    /// Builds the cursor effect, the trail buffers and every piece outline. Each outline is a
    /// closed walk around the piece's border, starting at the lower-left corner (-0.5, -0.5) of the
    /// cursor cell. Coordinates are in cells relative to the cursor.
    /// </summary>
    private void InitCursor()
    {
        CursorVisible = true;
        CursorEffect = new BasicEffect(Device);
        CursorEffect.LightingEnabled = false;
        CursorEffect.VertexColorEnabled = true;
        CursorEffect.EmissiveColor = Vector3.One;

        // Jagged array: TrailCount trails, each with TrailVertexCount positions and colors, all
        // rewritten every frame by UpdateCursor.
        CursorData = new VertexPositionColor[TrailCount][];
        for (int i = 0; i < TrailCount; ++i)
        {
            CursorData[i] = new VertexPositionColor[TrailVertexCount];
        }
        TrailProgress = new float[TrailCount];

        CursorEffect.View = ViewMatrix;
        CursorEffect.Projection = ProjMatrix;

        PieceData = new VertexPositionColor[Logic.PieceCount, 4, PieceVertexCount];
        SuperNodeData = new VertexPositionColor[NodeVertexCount];

        // L piece
        PieceData[0, 0, 0].Position = new Vector3(-.5f, -.5f, 0); // Center
        PieceData[0, 0, 1].Position = new Vector3(-.5f, -1.5f, 0); // Beginning
        PieceData[0, 0, 2].Position = new Vector3(-.5f, -2.5f, 0);
        PieceData[0, 0, 3].Position = new Vector3(.5f, -2.5f, 0);
        PieceData[0, 0, 4].Position = new Vector3(.5f, -1.5f, 0);
        PieceData[0, 0, 5].Position = new Vector3(.5f, -.5f, 0); // Corner
        PieceData[0, 0, 6].Position = new Vector3(.5f, .5f, 0);
        PieceData[0, 0, 7].Position = new Vector3(.5f, 1.5f, 0);
        PieceData[0, 0, 8].Position = new Vector3(.5f, 2.5f, 0);
        PieceData[0, 0, 9].Position = new Vector3(-.5f, 2.5f, 0);
        PieceData[0, 0, 10].Position = new Vector3(-.5f, 1.5f, 0);
        PieceData[0, 0, 11].Position = new Vector3(-.5f, .5f, 0);
        PieceData[0, 0, PieceVertexCount - 1].Position = new Vector3(-.5f, -.5f, 0); // End

        // J piece
        PieceData[1, 0, 0].Position = new Vector3(-.5f, -.5f, 0); // Center
        PieceData[1, 0, 1].Position = new Vector3(-.5f, -1.5f, 0);
        PieceData[1, 0, 2].Position = new Vector3(-.5f, -2.5f, 0);
        PieceData[1, 0, 3].Position = new Vector3(.5f, -2.5f, 0);
        PieceData[1, 0, 4].Position = new Vector3(.5f, -1.5f, 0);
        PieceData[1, 0, 5].Position = new Vector3(.5f, -.5f, 0);
        PieceData[1, 0, 6].Position = new Vector3(1.5f, -.5f, 0);
        PieceData[1, 0, 7].Position = new Vector3(2.5f, -.5f, 0);
        PieceData[1, 0, 8].Position = new Vector3(2.5f, .5f, 0);
        PieceData[1, 0, 9].Position = new Vector3(1.5f, .5f, 0);
        PieceData[1, 0, 10].Position = new Vector3(.5f, .5f, 0);
        PieceData[1, 0, 11].Position = new Vector3(-.5f, .5f, 0);
        PieceData[1, 0, PieceVertexCount - 1].Position = new Vector3(-.5f, -.5f, 0); // End

        // S piece
        PieceData[2, 0, 0].Position = new Vector3(-.5f, -.5f, 0); // Center
        PieceData[2, 0, 1].Position = new Vector3(.5f, -.5f, 0);
        PieceData[2, 0, 2].Position = new Vector3(.5f, -1.5f, 0);
        PieceData[2, 0, 3].Position = new Vector3(1.5f, -1.5f, 0);
        PieceData[2, 0, 4].Position = new Vector3(1.5f, -.5f, 0);
        PieceData[2, 0, 5].Position = new Vector3(1.5f, .5f, 0);
        PieceData[2, 0, 6].Position = new Vector3(.5f, .5f, 0);
        PieceData[2, 0, 7].Position = new Vector3(-.5f, .5f, 0);
        PieceData[2, 0, 8].Position = new Vector3(-1.5f, .5f, 0);
        PieceData[2, 0, 9].Position = new Vector3(-1.5f, -.5f, 0);
        PieceData[2, 0, 10].Position = new Vector3(-1.5f, -1.5f, 0);
        PieceData[2, 0, 11].Position = new Vector3(-.5f, -1.5f, 0);
        PieceData[2, 0, PieceVertexCount - 1].Position = new Vector3(-.5f, -.5f, 0); // End

        // I piece
        PieceData[3, 0, 0].Position = new Vector3(-.5f, -.5f, 0); // Center
        PieceData[3, 0, 1].Position = new Vector3(.5f, -.5f, 0);
        PieceData[3, 0, 2].Position = new Vector3(1.5f, -.5f, 0);
        PieceData[3, 0, 3].Position = new Vector3(1.5f, .5f, 0);
        PieceData[3, 0, 4].Position = new Vector3(1.5f, 1.5f, 0);
        PieceData[3, 0, 5].Position = new Vector3(.5f, 1.5f, 0);
        PieceData[3, 0, 6].Position = new Vector3(.5f, .5f, 0);
        PieceData[3, 0, 7].Position = new Vector3(-.5f, .5f, 0);
        PieceData[3, 0, 8].Position = new Vector3(-1.5f, .5f, 0);
        PieceData[3, 0, 9].Position = new Vector3(-1.5f, -.5f, 0);
        PieceData[3, 0, 10].Position = new Vector3(-1.5f, -1.5f, 0);
        PieceData[3, 0, 11].Position = new Vector3(-.5f, -1.5f, 0);
        PieceData[3, 0, PieceVertexCount - 1].Position = new Vector3(-.5f, -.5f, 0); // End

        // Q piece
        PieceData[4, 0, 0].Position = new Vector3(-.5f, -.5f, 0); // Center
        PieceData[4, 0, 1].Position = new Vector3(.5f, -.5f, 0);
        PieceData[4, 0, 2].Position = new Vector3(.5f, .5f, 0);
        PieceData[4, 0, 3].Position = new Vector3(1.5f, .5f, 0);
        PieceData[4, 0, 4].Position = new Vector3(1.5f, 1.5f, 0);
        PieceData[4, 0, 5].Position = new Vector3(.5f, 1.5f, 0);
        PieceData[4, 0, 6].Position = new Vector3(-.5f, 1.5f, 0);
        PieceData[4, 0, 7].Position = new Vector3(-.5f, .5f, 0);
        PieceData[4, 0, 8].Position = new Vector3(-1.5f, .5f, 0);
        PieceData[4, 0, 9].Position = new Vector3(-1.5f, -.5f, 0);
        PieceData[4, 0, 10].Position = new Vector3(-1.5f, -1.5f, 0);
        PieceData[4, 0, 11].Position = new Vector3(-.5f, -1.5f, 0);
        PieceData[4, 0, PieceVertexCount - 1].Position = new Vector3(-.5f, -.5f, 0); // End

        // Super node
        SuperNodeData[0].Position = new Vector3(-.5f, -.5f, 0); // Center
        SuperNodeData[1].Position = new Vector3(.5f, -.5f, 0);
        SuperNodeData[2].Position = new Vector3(.5f, .5f, 0);
        SuperNodeData[3].Position = new Vector3(-.5f, .5f, 0);
        SuperNodeData[4].Position = new Vector3(-.5f, -.5f, 0);

        // Rotate pieces
        for (int Type = 0; Type < Logic.PieceCount; Type++)
        {
            for (int Rotation = 1; Rotation < 4; Rotation++)
            {
                for (int Vertex = 0; Vertex < PieceVertexCount; Vertex++)
                {
                    PieceData[Type, Rotation, Vertex].Position.X = -PieceData[Type, Rotation - 1, Vertex].Position.Y;
                    PieceData[Type, Rotation, Vertex].Position.Y = PieceData[Type, Rotation - 1, Vertex].Position.X;
                }
            }
        }
    }

    /// <summary>
    /// Sets up the unlit, textured tile effect. It builds both vertex arrays, fills their texture
    /// coordinates from the current grid, then builds the shared index array and the creation quad.
    /// </summary>
    private void InitTiles()
    {
        TileEffect = new BasicEffect(Device);
        TileEffect.View = ViewMatrix;
        TileEffect.Projection = ProjMatrix;
        TileEffect.EmissiveColor = Vector3.One;
        TileEffect.Alpha = 1.0f;
        TileEffect.AmbientLightColor = Vector3.One;
        TileEffect.LightingEnabled = false;
        TileEffect.VertexColorEnabled = false;
        TileEffect.World = Matrix.Identity;
        TileEffect.TextureEnabled = true;
        TileEffect.Texture = TileChart;

        CreateVertexBuffer(ref TileData);
        UpdateVertexBuffer(ref TileData, false);
        CreateVertexBuffer(ref GlowData);
        UpdateVertexBuffer(ref GlowData, true);
        int cellCount = 0;
        CreateIndexBuffer(ref TileIndices, ref cellCount);

        // The quad's top edge (Y = 2.5) samples V = 1, so texture V rises with world Y, the
        // reverse of the tile vertices.
        CreationData = new VertexPositionTexture[4];
        CreationData[0].Position = new Vector3(-2.5f, 2.5f, 0);
        CreationData[0].TextureCoordinate = Vector2.UnitY;
        CreationData[1].Position = new Vector3(2.5f, 2.5f, 0);
        CreationData[1].TextureCoordinate = Vector2.One;
        CreationData[2].Position = new Vector3(-2.5f, -2.5f, 0);
        CreationData[2].TextureCoordinate = Vector2.Zero;
        CreationData[3].Position = new Vector3(2.5f, -2.5f, 0);
        CreationData[3].TextureCoordinate = Vector2.UnitX;

        // Two triangles (0, 1, 2) and (2, 1, 3) with the same corner order and winding as each
        // tile.
        CreationIndices = new short[6];
        CreationIndices[0] = 0;
        CreationIndices[1] = 1;
        CreationIndices[2] = 2;
        CreationIndices[3] = 2;
        CreationIndices[4] = 1;
        CreationIndices[5] = 3;
    }

    /// <summary>
    /// Creates the super node, core and node effects and a pin effect cloned from the node effect.
    /// It then fixes the bone transforms of all four models and assigns effects to their meshes.
    /// View and Projection are copied from the current matrices; DrawModel refreshes only View.
    /// </summary>
    private void InitModels()
    {
        SuperEffect = new BasicEffect(Device);
        CoreEffect = new BasicEffect(Device);
        NodeEffect = new BasicEffect(Device);

        /* Super node effect */
        SuperEffect.LightingEnabled = false;
        SuperEffect.Alpha = .5f;
        SuperEffect.EmissiveColor = Vector3.One;
        SuperEffect.View = ViewMatrix;
        SuperEffect.World = Matrix.Identity;
        SuperEffect.Projection = ProjMatrix;

        // Core effect
        CoreEffect.LightingEnabled = false;
        CoreEffect.Alpha = 1f;
        CoreEffect.View = ViewMatrix;
        CoreEffect.Projection = ProjMatrix;
        CoreEffect.World = Matrix.Identity;
        CoreEffect.DiffuseColor = Vector3.Zero;
        CoreEffect.AmbientLightColor = Vector3.Zero;
        CoreEffect.EmissiveColor = Vector3.One;

        // Node effect
        NodeEffect.DiffuseColor = Vector3.One * Diffuse;
        // One white directional light plus ambient light of 0.25. Most of the light's direction is
        // along -Z, into the board.
        NodeEffect.SpecularColor = Vector3.One * Specular;
        NodeEffect.LightingEnabled = true;
        NodeEffect.DirectionalLight0.Enabled = true;
        NodeEffect.DirectionalLight0.DiffuseColor = Vector3.One;
        NodeEffect.DirectionalLight0.Direction = new Vector3(-.299f, .299f, -.906f);
        NodeEffect.DirectionalLight0.SpecularColor = Vector3.One;
        NodeEffect.AmbientLightColor = Vector3.One * AmbientLight;
        NodeEffect.DirectionalLight1.Enabled = false;
        NodeEffect.DirectionalLight2.Enabled = false;
        NodeEffect.EmissiveColor = Vector3.Zero;
        NodeEffect.View = ViewMatrix;
        NodeEffect.Projection = ProjMatrix;

        // Pin effect
        PinEffect = (BasicEffect)NodeEffect.Clone();
        PinEffect.DiffuseColor = Vector3.One * .5f;

        Matrix NodeScale = Matrix.CreateScale(.01f);
        Matrix PostTransform = Matrix.CreateRotationX(MathHelper.PiOver2);
        // With XNA's row vectors, this applies the 90 degree X rotation first and then the scale
        // to 1%.
        Matrix FinalPostTransform = PostTransform * NodeScale;

        InitModel(NodeModel, ref NodeTransforms, FinalPostTransform);
        InitModel(SuperNodeModel, ref SuperNodeTransforms, FinalPostTransform);
        InitModel(CoreModel, ref CoreTransforms, FinalPostTransform);
        InitModel(NodeCreationModel, ref NodeCreationTransforms, FinalPostTransform);
    }

    /// <summary>
    /// Fills transforms with the model's absolute bone matrices and multiplies postTransform into
    /// each mesh's parent bone. A bone shared by several meshes receives it once per mesh. Each
    /// mesh's parts then get one shared effect chosen by name.
    /// </summary>
    private void InitModel(Model model, ref Matrix[] transforms, Matrix postTransform)
    {
        model.CopyAbsoluteBoneTransformsTo(transforms);

        foreach (ModelMesh Mesh in model.Meshes)
        {
            transforms[Mesh.ParentBone.Index] = transforms[Mesh.ParentBone.Index] * postTransform;

            Effect E = NodeEffect;
            // Test order matters: a "SuperNode" mesh name also contains "Node", so it must be
            // checked first. A name that matches none of these keeps NodeEffect.
            if (Mesh.Name.Contains("SuperNode"))
            {
                E = SuperEffect;
            }
            else if (Mesh.Name.Contains("Node"))
            {
                E = NodeEffect;
            }
            else if (Mesh.Name.Contains("Pin"))
            {
                E = PinEffect;
            }
            else if (Mesh.Name.Contains("Core"))
            {
                E = CoreEffect;
            }
            else if (Mesh.Name.Contains("Creation"))
            {
                // The creation model is drawn only by DrawNodeCreation, which sets this effect's
                // parameters directly rather than through DrawModel's BasicEffect loop.
                E = NodeCreationEffect;
            }

            foreach (ModelMeshPart MeshPart in Mesh.MeshParts)
            {
                MeshPart.Effect = E;
            }
        }
    }

    /// <summary>
    /// One unit quad per cell, centered on (x, -y), with corners in the order top-left, top-right,
    /// bottom-left, bottom-right. The 0-to-1 texture coordinates are replaced by
    /// UpdateVertexBuffer.
    /// </summary>
    private void CreateVertexBuffer(ref VertexPositionNormalTexture[] buffer)
    {
        int cellCount = GridWidth * GridHeight;

        buffer = new VertexPositionNormalTexture[cellCount * 4];

        int VID = 0;

        for (int y = 0; y < GridHeight; ++y)
        {
            for (int x = 0; x < GridWidth; ++x)
            {
                // Four vertices per cell in row-major order; for example, cell (2, 1) on a 10-wide
                // grid starts at (10 + 2) * 4 = 48.
                VID = (GridWidth * y + x) * 4;

                buffer[VID].Position.X = x - .5f;
                buffer[VID].Position.Y = -y + .5f;
                buffer[VID].Position.Z = 0;
                buffer[VID].Normal = Vector3.UnitZ;
                buffer[VID].TextureCoordinate.X = 0f;
                buffer[VID].TextureCoordinate.Y = 0f;

                buffer[VID + 1].Position.X = x + .5f;
                buffer[VID + 1].Position.Y = -y + .5f;
                buffer[VID + 1].Position.Z = 0;
                buffer[VID + 1].Normal = Vector3.UnitZ;
                buffer[VID + 1].TextureCoordinate.X = 1f;
                buffer[VID + 1].TextureCoordinate.Y = 0f;

                buffer[VID + 2].Position.X = x - .5f;
                buffer[VID + 2].Position.Y = -y - .5f;
                buffer[VID + 2].Position.Z = 0;
                buffer[VID + 2].Normal = Vector3.UnitZ;
                buffer[VID + 2].TextureCoordinate.X = 0f;
                buffer[VID + 2].TextureCoordinate.Y = 1f;

                buffer[VID + 3].Position.X = x + .5f;
                buffer[VID + 3].Position.Y = -y - .5f;
                buffer[VID + 3].Position.Z = 0;
                buffer[VID + 3].Normal = Vector3.UnitZ;
                buffer[VID + 3].TextureCoordinate.X = 1f;
                buffer[VID + 3].TextureCoordinate.Y = 1f;
            }
        }
    }

    /// <summary>
    /// Six indices per cell forming triangles (TL, TR, BL) and (BL, TR, BR). Indices are shorts, so
    /// vertex numbers must stay within 32767: at most 8192 cells at 4 vertices each.
    /// </summary>
    private void CreateIndexBuffer(ref short[] buffer, ref int cellCount)
    {
        buffer = new short[GridWidth * GridHeight * 6];
        cellCount = GridWidth * GridHeight;
        short C = 0;
        short T = 0;
        for (int y = 0; y < GridHeight; ++y)
        {
            for (int x = 0; x < GridWidth; ++x)
            {
                T = (short)((GridWidth * y + x) * 4);
                buffer[C] = T;
                buffer[C + 1] = (short)(T + 1);
                buffer[C + 2] = (short)(T + 2);
                buffer[C + 3] = (short)(T + 2);
                buffer[C + 4] = (short)(T + 1);
                buffer[C + 5] = (short)(T + 3);
                C += 6;
            }
        }
    }

    /// <summary>
    /// Picks each cell's chart tile from its grid state; vOffset selects the glow row. For example,
    /// state 3 spans U from 3/12 = 0.25 to 4/12 ≈ 0.333, and glow V spans 0.5 to 1.
    /// </summary>
    private void UpdateVertexBuffer(ref VertexPositionNormalTexture[] buffer, bool vOffset)
    {
        int VID = 0;
        int Type = 0;

        float TileU = 1.0f / TileChartWidth;
        float TileV = 1.0f / TileChartHeight;

        float X = 0;
        float Y = 0;
        if (vOffset)
            Y += TileV;
        for (int i = 0; i < GridHeight; ++i)
        {
            for (int j = 0; j < GridWidth; ++j)
            {
                VID = (GridWidth * i + j) * 4;
                // Grid is indexed [column, row], while this loop runs rows in the outer loop.
                Type = (int)Logic.Grid[j, i];
                X = Type * TileU;
                buffer[VID].TextureCoordinate.X = X;
                buffer[VID].TextureCoordinate.Y = Y;

                buffer[VID + 1].TextureCoordinate.X = X + TileU;
                buffer[VID + 1].TextureCoordinate.Y = Y;

                buffer[VID + 2].TextureCoordinate.X = X;
                buffer[VID + 2].TextureCoordinate.Y = Y + TileV;

                buffer[VID + 3].TextureCoordinate.X = X + TileU;
                buffer[VID + 3].TextureCoordinate.Y = Y + TileV;
            }
        }
    }
    
    /// <summary>
    /// Creates the two 400 by 300 glow targets, the full-size scene target and the menu target,
    /// then computes both blur filters. ComputeBlurParameters reads Target1's size, so it must come
    /// after the targets.
    /// </summary>
    private void InitFullScreenEffects()
    {
        // A new round replaces the targets, so the old ones are released first.
        UnloadContent();
        PresentationParameters pp = Device.PresentationParameters;
        SurfaceFormat format = pp.BackBufferFormat;

        // Glow targets get a depth buffer so glowing models still hide each other correctly.
        Target1 = new RenderTarget2D(Device,
            TargetWidth,
            TargetHeight,
            false,
            format,
            DepthFormat.Depth24,
            0,
            RenderTargetUsage.DiscardContents);

        Target2 = new RenderTarget2D(Device,
            TargetWidth,
            TargetHeight,
            false,
            format,
            DepthFormat.Depth24,
            0,
            RenderTargetUsage.DiscardContents);

        BackBuffer = new RenderTarget2D(Device,
            pp.BackBufferWidth,
            pp.BackBufferHeight,
            false,
            format,
            DepthFormat.Depth24);

        // Menus are flat sprites, so this target needs no depth buffer.
        MenuTarget = new RenderTarget2D(Device,
            pp.BackBufferWidth,
            pp.BackBufferHeight,
            false,
            format,
            DepthFormat.None);

        FullScreenRect = new Rectangle(0, 0, pp.BackBufferWidth, pp.BackBufferHeight);
        TargetRect = new Rectangle(0, 0, TargetWidth, TargetHeight);
        
        // Create bloom filters for full screen effect

        BlurAmount = LargeBlur;
        ComputeBlurParameters(GaussianBlur, ref LargeOffsetX, ref LargeOffsetY);
        BlurAmount = SmallBlur;
        ComputeBlurParameters(Blur2, ref SmallOffsetX, ref SmallOffsetY);
    }

    /// <summary>
    /// Creates new arrays and fills base entries 0 to 11. Entries not set here stay at their
    /// default value until SetPlayerColor or SetHighlightColor writes them.
    /// </summary>
    private void InitPalette()
    {
        StaticPalette = new Color[StaticPaletteSize];
        Palette = new Color[StaticPaletteSize];

        // Mana colors
        Utilities.BuildColor(.2f, .2f, .2f, 1f, ref StaticPalette[0]);
        Utilities.BuildColor(.4f, .05f, 0f, 1f, ref StaticPalette[1]);
        Utilities.BuildColor(0f, .05f, .4f, 1f, ref StaticPalette[2]);
        Utilities.BuildColor(.05f, .3f, 0f, 1f, ref StaticPalette[3]);
        Utilities.BuildColor(.5f, .2f, 0f, 1f, ref StaticPalette[4]);
        Utilities.BuildColor(.3f, .3f, 0f, 1f, ref StaticPalette[5]);

        // Node colors
        Utilities.BuildColor(.6f, .6f, .6f, 1f, ref StaticPalette[6]); // Free Node

        // Glow colors 
        Utilities.BuildColor(.7f, .1f, 0f, 1f, ref StaticPalette[7]);
        Utilities.BuildColor(0f, .1f, .7f, 1f, ref StaticPalette[8]);
        Utilities.BuildColor(.1f, .7f, 0f, 1f, ref StaticPalette[9]);
        Utilities.BuildColor(.8f, .4f, 0f, 1f, ref StaticPalette[10]);
        Utilities.BuildColor(.8f, .8f, 0f, 1f, ref StaticPalette[11]);

        ResetPalette();
    }

    /// <summary>
    /// Copies every base color into the working palette, undoing any pulse, then rebuilds the
    /// highlight entries tinted from entry 0.
    /// </summary>
    public void ResetPalette()
    {
        for (int i = 0; i < StaticPaletteSize; i++)
        {
            Palette[i] = StaticPalette[i];
        }
        SetHighlightColor(0);
    }

    /// <summary>
    /// Writes the player's base entry and their glow entry at player + PowerOffset. Names are
    /// matched exactly and case-sensitively; an unknown name leaves the base entries as they were
    /// but still copies them into Palette.
    /// </summary>
    public void SetPlayerColor(int player, String color)
    {
        if (color == "Red")
        {
            Utilities.BuildColor(.4f, .05f, 0f, 1f, ref StaticPalette[player]);
            Utilities.BuildColor(.7f, .1f, 0f, 1f, ref StaticPalette[player + Logic.PowerOffset]);
        }
        else if (color == "Blue")
        {
            Utilities.BuildColor(0f, .05f, .4f, 1f, ref StaticPalette[player]);
            Utilities.BuildColor(0f, .1f, .7f, 1f, ref StaticPalette[player + Logic.PowerOffset]);
        }
        else if (color == "Green")
        {
            Utilities.BuildColor(0f, .3f, .05f, 1f, ref StaticPalette[player]);
            Utilities.BuildColor(0f, .7f, .1f, 1f, ref StaticPalette[player + Logic.PowerOffset]);
        }
        else if (color == "Orange")
        {
            Utilities.BuildColor(.5f, .2f, 0f, 1f, ref StaticPalette[player]);
            Utilities.BuildColor(.8f, .4f, 0f, 1f, ref StaticPalette[player + Logic.PowerOffset]);
        }
        else if (color == "Cyan")
        {
            Utilities.BuildColor(0f, .4f, .3f, 1f, ref StaticPalette[player]);
            Utilities.BuildColor(0f, .7f, .5f, 1f, ref StaticPalette[player + Logic.PowerOffset]);
        }
        else if (color == "Violet")
        {
            Utilities.BuildColor(.3f, 0f, .4f, 1f, ref StaticPalette[player]);
            Utilities.BuildColor(.5f, 0f, .7f, 1f, ref StaticPalette[player + Logic.PowerOffset]);
        }
        Palette[player] = StaticPalette[player];
        Palette[player + Logic.PowerOffset] = StaticPalette[player + Logic.PowerOffset];
        SetHighlightColor(player);
        SetHighlightColor(0);
    }

    /// <summary>
    /// Pulses the lit node and super node entries every frame, plus the winner's glow entry once
    /// Winner is nonzero. Each value is recomputed from StaticPalette, so the pulse never drifts.
    /// </summary>
    private void UpdatePalette(float CurrentTime)
    {
        MakePaletteEntryPulse((int)Logic.EGridState.NODE_LIT, CurrentTime);
        MakePaletteEntryPulse((int)Logic.EGridState.SUPER_NODE, CurrentTime);
        if (Logic.Winner != 0)
        {
            MakePaletteEntryPulse(Logic.Winner + Logic.PowerOffset, CurrentTime);
        }
    }
    
    /// <summary>
    /// Recomputes all trail positions and colors for this frame. It either follows the current
    /// cursor outline or, during a transition, blends from the old outline to the new one.
    /// </summary>
    public void UpdateCursor(GameTime time)
    {
        float curTime;
        System.TimeSpan elapsedTime = time.TotalGameTime;
        curTime = (float)elapsedTime.TotalSeconds;
        for (int i = 0; i < TrailCount; ++i)
        {
            // For example, at 1 second trail 2 has its head at (0.4 + 0.5) % 1 = 0.9.
            TrailProgress[i] = (TrailOffset * i + TrailSpeed * curTime) % 1;
        }

        if (!Transitioning)
        {
            // Any change of position, rotation, piece, super cursor mode or player starts a
            // transition. Further changes during it are not tracked separately; the blend simply
            // aims at the latest state.
            if (LastX != Logic.CursorX || LastY != -Logic.CursorY || LastRotation != Logic.CursorRotation || LastPiece != Logic.CursorIndex || LastSuperNode != Logic.SuperCursor || LastPlayer != Logic.CurrentTurn)
            {
                Transitioning = true;
                TransitionStartTime = (float)time.TotalGameTime.TotalSeconds;
            }
        }

        // Goes from 0 at the start to 1 after TransitionDuration + TransitionTrailDelay, which is
        // 0.2 seconds by default.
        float Percent = ((float)time.TotalGameTime.TotalSeconds - TransitionStartTime) / (TransitionDuration + TransitionTrailDelay);
        if ((Transitioning && Percent >= 1f))
        {
            Transitioning = false;
            // When the blend ends, the current state becomes the new base for change detection.
            LastX = Logic.CursorX;
            LastY = -Logic.CursorY;
            LastRotation = Logic.CursorRotation;
            LastPiece = Logic.CursorIndex;
            LastSuperNode = Logic.SuperCursor;
            LastPlayer = Logic.CurrentTurn;
        }

        if (!Transitioning)
        {
            for (int t = 0; t < TrailCount; ++t)
            {
                for (int v = 0; v < TrailVertexCount; ++v)
                {
                    // Vertex v trails the head by v * 0.015625 of the outline. Negative values
                    // wrap, for example 0.01 - 0.125 = -0.115 becomes 0.885.
                    float Offset = TrailProgress[t] - (float)v * (TrailLength / (TrailVertexCount - 1));
                    while (Offset < 0) ++Offset;

                    // Interior vertices snap to outline corners in GetCursorPosition so the trail
                    // hugs them. The two end vertices stay exact, which keeps the trail's length
                    // steady.
                    bool Round = true;
                    if (v == 0 || v == TrailVertexCount - 1)
                        Round = false;

                    CursorData[t][v].Position = GetCursorPosition(Logic.CursorIndex, Logic.CursorRotation, Offset, Round, TrailLength / (TrailVertexCount - 1), Logic.SuperCursor, Logic.CursorX, -Logic.CursorY);

                    // Brightness fades from head to tail: at v = 0 the full glow color plus 0.2
                    // white, at v = 8 both terms are zero.
                    float ColorMod = TrailColorMod * (1f - (float)v / (TrailVertexCount - 1));
                    float WhiteMod = TrailWhiteMod * (1f - (float)v / (TrailVertexCount - 1));
                    Vector3 vColor = Vector3.One;
                    // PowerOffset plus the player gives that player's glow entry.
                    Utilities.ColorToVec3(StaticPalette[Logic.PowerOffset + Logic.CurrentTurn], ref vColor);
                    vColor = vColor * ColorMod + Vector3.One * WhiteMod;
                    Utilities.Vec3ToColor(vColor, ref CursorData[t][v].Color);
                }
            }
        }
        else
        {
            for (int t = 0; t < TrailCount; ++t)
            {
                for (int v = 0; v < TrailVertexCount; ++v)
                {
                    float Offset = TrailProgress[t] - (float)v * (TrailLength / (TrailVertexCount - 1));
                    while (Offset < 0) ++Offset;

                    // Both outlines are sampled at the same fraction without corner snapping, then
                    // blended.
                    Vector3 TClast = GetCursorPosition(LastPiece, LastRotation, Offset, false, TrailLength / (TrailVertexCount - 1), LastSuperNode, LastX, LastY);
                    Vector3 TCnext = GetCursorPosition(Logic.CursorIndex, Logic.CursorRotation, Offset, false, TrailLength / (TrailVertexCount - 1), Logic.SuperCursor, Logic.CursorX, -Logic.CursorY);

                    // With the defaults this is 2 * Percent - v / 8. The head (v = 0) finishes at
                    // Percent 0.5, while the tail (v = 8) starts at 0.5 and finishes at 1, so each
                    // trail moves head first. The result is clamped to [0, 1].
                    float Blend = Percent * ((TransitionDuration + TransitionTrailDelay) / TransitionDuration) - (float)v / (TrailVertexCount - 1) * (TransitionTrailDelay / TransitionDuration);
                    Blend = Math.Min(Math.Max(Blend, 0), 1);

                    CursorData[t][v].Position = (1 - Blend) * TClast + Blend * TCnext;

                    float ColorMod = TrailColorMod * (1f - (float)v / (TrailVertexCount - 1));
                    float WhiteMod = TrailWhiteMod * (1f - (float)v / (TrailVertexCount - 1));
                    Vector3 vColorLast = Vector3.One;
                    Vector3 vColorNext = Vector3.One;
                    // The color blends from the previous player's glow entry to the current
                    // player's with the same factor as the position.
                    Utilities.ColorToVec3(StaticPalette[Logic.PowerOffset + LastPlayer], ref vColorLast);
                    Utilities.ColorToVec3(StaticPalette[Logic.PowerOffset + Logic.CurrentTurn], ref vColorNext);
                    vColorLast = vColorLast * ColorMod + Vector3.One * WhiteMod;
                    vColorNext = vColorNext * ColorMod + Vector3.One * WhiteMod;
                    vColorNext = (1 - Blend) * vColorLast + Blend * vColorNext;


                    Utilities.Vec3ToColor(vColorNext, ref CursorData[t][v].Color);
                }
            }
        }
    }

    /// <summary>
    /// Scales the base channels by 1 + 0.6 * sin(2πt), one cycle per second between 0.4 and 1.6
    /// times the base, capped at 1. For example, a red of 0.7 swings between 0.28 and 1, since 1.12
    /// is capped.
    /// </summary>
    private void MakePaletteEntryPulse(int entry, float CurrentTime)
    {
        // Get cycle values
        float Red = (float)Math.Min(1f, (StaticPalette[entry].R / 255f) * (Math.Sin(CurrentTime * Math.PI * 2) * .6f + 1));
        float Green = (float)Math.Min(1f, (StaticPalette[entry].G / 255f) * (Math.Sin(CurrentTime * Math.PI * 2) * .6f + 1));
        float Blue = (float)Math.Min(1f, (StaticPalette[entry].B / 255f) * (Math.Sin(CurrentTime * Math.PI * 2) * .6f + 1));
        Utilities.BuildColor(Red, Green, Blue, 1f, ref Palette[entry]);
    }
    
    /// <summary>
    /// Super node alpha (cos + 1) / 4 swings between 0 and 0.5 once per second. In the glow pass,
    /// core emissive brightness swings between 0.5 and 1 in step.
    /// </summary>
    private void MakeNodesPulse(GameTime time, bool glow)
    {
        float cos = (float)Math.Cos(time.TotalGameTime.TotalSeconds * Math.PI * 2);
        SuperEffect.Alpha = ((cos + 1f) / 4 + .5f) - .5f;
        if (glow)
        {
            CoreEffect.EmissiveColor = Vector3.One * ((cos + 1f) / 4) + Vector3.One * .5f;
        }
    }

    /// <summary>
    /// The right thumbstick moves the camera up to half the grid size on each axis while the
    /// look-at point stays at the board center, so the board is seen from an angle. Only ViewMatrix
    /// changes; each draw copies it into its effect.
    /// </summary>
    private void UpdateCamera(GameTime time)
    {
        Vector2 CameraDelta = GamePad.GetState(PlayerIndex.One).ThumbSticks.Right;
        Vector3 CameraPos = Vector3.Zero;
        CameraPos.Y = -(float)Math.Cos(MathHelper.ToRadians(CameraTilt)) * CameraDistance;
        CameraPos.Z = (float)Math.Sin(MathHelper.ToRadians(CameraTilt)) * CameraDistance;

        // For example, on a 10-wide board with the stick fully right (X = 1), the camera moves 5
        // units, from 4.5 to 9.5.
        CameraPos.X = (GridWidth - 1) / 2f + .5f * GridWidth * CameraDelta.X;
        CameraPos.Y += -((GridHeight - 1) / 2f) - .1f * GridHeight + .5f * GridHeight * CameraDelta.Y;

        ViewMatrix = Matrix.CreateLookAt(CameraPos, new Vector3((GridWidth - 1) / 2f, -((GridHeight - 1) / 2f) - .1f * GridHeight, 0), Vector3.UnitY);
    }

    /// <summary>
    /// Sets the fixed title camera, a 45 degree projection and a 45 degree roll for the title
    /// models. It then copies the matrices into the core, node and pin effects.
    /// </summary>
    private void UpdateTitleCamera(GameTime time)
    {
        ViewMatrix = Matrix.CreateLookAt(TitleCameraPos, TitleCameraLookAt, Vector3.UnitY);
        float AspectRatio = ViewportSize.X / ViewportSize.Y;
        // View width at distance 1 for a 45 degree field is 2 * tan 22.5° ≈ 0.828; with a 4:3
        // viewport the height is ≈ 0.621. CreatePerspective takes width first, so the 45 degrees
        // is horizontal.
        float AspectV = 2f * (float)Math.Tan(MathHelper.ToRadians(TitleCameraFOV / 2));
        float AspectH = AspectV / AspectRatio;
        ProjMatrix = Matrix.CreatePerspective(AspectV, AspectH, CameraNearClip, CameraFarClip);

        // DrawNodes sets this back to identity when the board is drawn.
        NodeWorldMatrix = Matrix.CreateRotationZ((float)Math.PI / 4);

        CoreEffect.View = ViewMatrix;
        CoreEffect.Projection = ProjMatrix;
        NodeEffect.View = ViewMatrix;
        NodeEffect.Projection = ProjMatrix;
        PinEffect.View = ViewMatrix;
        PinEffect.Projection = ProjMatrix;
    }

    /// <summary>
    /// Blends the glow tint linearly: before the start it holds OldColor, after the end NewColor.
    /// For example, 0.25 seconds into a 0.5 second change it is halfway.
    /// </summary>
    private void UpdateGlowColor(GameTime time)
    {
        float Percent = ((float)time.TotalGameTime.TotalSeconds - ColorChangeTime) / ColorChangeDuration;
        if (Percent < 0)
        {
            TempColor = OldColor;
        }
        else if (Percent > 1)
        {
            TempColor = NewColor;
        }
        else
        {
            TempColor = (1 - Percent) * OldColor + Percent * NewColor;
        }
        Utilities.Vec3ToColor(TempColor, ref CurrentColor);
    }

    /// <summary>
    /// Draws one frame. The glow tint is updated first. In-game states use either the legacy sprite
    /// path or the model path with the glow pipeline. Main menu and player select always use the
    /// model-based title path, even with LegacyGraphics on.
    /// </summary>
    public void Draw(GameTime time, GUIHUD hud, Menu gameMenu)
    {
        UpdateGlowColor(time);
        if (DataCollector.Get().GetBool("LegacyGraphics"))
        {
            /* Sprite-based Renderer */
            if (MainGame.GameState == MainGame.EGameState.PLAYING ||
                MainGame.GameState == MainGame.EGameState.IN_GAME_MENU ||
                MainGame.GameState == MainGame.EGameState.RESULTS)
            {
                // The legacy path draws straight into whatever target is bound, with no glow.
                Device.Clear(Color.Black);

                if (MainGame.GameState != MainGame.EGameState.RESULTS)
                {
                    // DrawSprites is bracketed with HighlightCursor and HideCursor, except on the
                    // results screen.
                    Logic.HighlightCursor();
                }
                DrawSprites(time);
                if (MainGame.GameState != MainGame.EGameState.RESULTS)
                {
                    Logic.HideCursor();
                }

                DrawMenus(time, false, gameMenu, hud, MenuTarget, Target1);
            }
        }
        else
        {
            /* Model-based Renderer */
            if (MainGame.GameState == MainGame.EGameState.PLAYING ||
                MainGame.GameState == MainGame.EGameState.IN_GAME_MENU ||
                MainGame.GameState == MainGame.EGameState.RESULTS)
            {
                /* Draw all models to a blur target, taking care to leave the glow and node alone */
                if (!Logic.UsingTimeLimit)
                {
                    ClearColor = Color.Black;
                }
                else
                {
                    // Gray level cos(2π * TimeLeft) / TimeLeft pulses once per remaining second,
                    // and its peaks grow as time runs out: 0.25 at 4 seconds, 0.5 at 2 seconds.
                    ClearColor = Utilities.Vec3ToColor(Vector3.One * (float)Math.Cos(Logic.TimeLeft * Math.PI * 2) / Logic.TimeLeft);
                }
                Device.SetRenderTarget(BackBuffer);
                Device.Clear(ClearColor);
                // The normal pass draws tiles, nodes, cursor, creation effects and menus into
                // BackBuffer.
                UpdateCamera(time);
                DrawTiles(time, false);
                DrawNodes(time, false); // empty nodes
                DrawCursor(time);
                DrawCreation(time, false);
                DrawNodeCreation(time, false);
                DrawMenus(time, false, gameMenu, hud, MenuTarget, Target1);

                // The normal scene is kept in BackBuffer, apart from the glow pass, and is drawn back
                // at full brightness later.
                Device.SetRenderTarget(Target1);

                // The glow target is cleared transparent. Only powered node cores, creation
                // effects, glow tiles, the cursor and the menus go into it.
                Device.Clear(ClearOptions.Target, Color.Transparent, 1f, 0);
                DrawNodes(time, true); // powered nodes
                DrawCreation(time, false);
                DrawNodeCreation(time, true);
                DrawTiles(time, true);
                DrawCursor(time);
                // Afterwards Target2 holds a 400 by 300 copy of Target1 with the tinted menus on
                // top; see DrawMenus.
                DrawMenus(time, true, gameMenu, hud, MenuTarget, Target2);

                /* Blur glow data */
                DrawBlur(Blur2, SmallOffsetX, Target2, Target1, true);
                DrawBlur(Blur2, SmallOffsetY, Target1, Target2, true);
                DrawBlur(GaussianBlur, LargeOffsetX, Target2, Target1, false);
                DrawBlur(GaussianBlur, LargeOffsetY, Target1, Target2, false);

                /* Draw gameplay to back buffer */
                Color DrawColor = Color.White;
                // Holding the right shoulder button draws the scene copy black, so only the glow
                // shows.
                if (GamePad.GetState(PlayerIndex.One).Buttons.RightShoulder == ButtonState.Pressed)
                {
                    DrawColor = Color.Black;
                }
                Device.SetRenderTarget(null);

                // The scene is copied opaquely, then the blurred glow is added twice at
                // full-screen size, doubling its strength.
                Sprites.Begin(SpriteSortMode.Deferred, BlendState.Opaque);
                Sprites.Draw(BackBuffer, Vector2.Zero, DrawColor);
                Sprites.End();

                /* Draw blur data over the back buffer */
                Sprites.Begin(SpriteSortMode.Deferred, BlendState.Additive);
                Sprites.Draw(Target2, FullScreenRect, Color.White);
                Sprites.Draw(Target2, FullScreenRect, Color.White);
                Sprites.End();
            }
        }

        if (MainGame.GameState == MainGame.EGameState.MAIN_MENU ||
            MainGame.GameState == MainGame.EGameState.PLAYER_SELECT)
        {
            ClearColor = Color.Black;
            Device.SetRenderTarget(BackBuffer);
            Device.Clear(ClearColor);

            UpdateTitleCamera(time);

            /* Draw all models to a blur target */
            DrawTitle(time, false);
            DrawMenus(time, false, gameMenu, hud, MenuTarget, Target1);

            // The title glow pass draws the core model and title image again, this time in glow
            // colors.
            Device.SetRenderTarget(Target1);

            Device.Clear(ClearOptions.Target, Color.Black, 0, 0);

            DrawTitle(time, true);
            DrawMenus(time, true, gameMenu, hud, MenuTarget, Target2);

            /* Blur glow data */
            DrawBlur(Blur2, SmallOffsetX, Target2, Target1, true);
            DrawBlur(Blur2, SmallOffsetY, Target1, Target2, true);
            DrawBlur(GaussianBlur, LargeOffsetX, Target2, Target1, false);
            DrawBlur(GaussianBlur, LargeOffsetY, Target1, Target2, false);

            Device.SetRenderTarget(null);

            Sprites.Begin(SpriteSortMode.Deferred, BlendState.Opaque);
            Sprites.Draw(BackBuffer, Vector2.Zero, Color.White);
            Sprites.End();

            Sprites.Begin(SpriteSortMode.Deferred, BlendState.Additive);
            Sprites.Draw(Target2, FullScreenRect, Color.White);
            Sprites.Draw(Target2, FullScreenRect, Color.White);
            Sprites.End();
        }
    }

    /// <summary>
    /// Draws oldTarget into newTarget through blurEffect's pixel shader. Both targets are 400 by
    /// 300, so the texture is drawn at its own size. With additive blending, drawTwice doubles the
    /// brightness.
    /// </summary>
    private void DrawBlur(Effect blurEffect, Vector2[] SampleOffset, RenderTarget2D oldTarget, RenderTarget2D newTarget, bool drawTwice)
    {
        Device.SetRenderTarget(newTarget);
        TargetTexture = oldTarget;
        Device.Clear(ClearOptions.Target, Color.Black, 0, 0);
        // Only the offsets change per pass; the weights were set once in ComputeBlurParameters.
        blurEffect.Parameters["SampleOffsets"].SetValue(SampleOffset);
        // The effect's pixel shader replaces the sprite shader for every draw in this batch.
        Sprites.Begin(SpriteSortMode.Deferred, BlendState.Additive, null, null, null, blurEffect);
        Sprites.Draw(TargetTexture, Vector2.Zero, Color.White);
        if (drawTwice)
            Sprites.Draw(TargetTexture, Vector2.Zero, Color.White);
        Sprites.End();
    }

    /// <summary>
    /// Draws each cell as a flat tile in its palette color, then the border texture tinted with the
    /// cell's debug grid color. The grid is indexed [column, row].
    /// </summary>
    private void DrawSprites(GameTime time)
    {
        // Update Palette
        UpdatePalette((float)time.TotalGameTime.TotalSeconds);

        // Draw!
        Sprites.Begin();
        for (int i = 0; i < Logic.GridWidth; ++i)
        {
            for (int j = 0; j < Logic.GridHeight; ++j)
            {
                int Color = (int)Logic.Grid[i, j];
                DestRect.X = (int)(GridOffset.X + PixelOffset.X * i);
                DestRect.Y = (int)(GridOffset.Y + PixelOffset.Y * j);
                Sprites.Draw(TileTex, DestRect, Palette[Color]);
                Sprites.Draw(TileTexDebug, DestRect, Logic.DebugGrid[i, j]);
            }
        }

        Sprites.End();
    }

    /// <summary>
    /// Advances the trails, then draws each as a line strip of 8 segments. Depth testing is turned
    /// off so trails show over the models.
    /// </summary>
    public void DrawCursor(GameTime time)
    {
        if (CursorVisible)
        {
            /* Update cursor data for new frame */
            UpdateCursor(time);

            Device.DepthStencilState = DepthStencilState.None;

            CursorEffect.View = ViewMatrix;

            foreach (EffectPass pass in CursorEffect.CurrentTechnique.Passes)
            {
                pass.Apply();
                for (int t = 0; t < TrailCount; ++t)
                {
                    Device.DrawUserPrimitives(PrimitiveType.LineStrip, CursorData[t], 0, TrailVertexCount - 1);
                }
            }
        }
    }

    /// <summary>
    /// The normal pass draws opaque tiles from chart row 0. The glow pass draws GlowData from row 1
    /// with alpha blending. Each cell is two triangles.
    /// </summary>
    private void DrawTiles(GameTime time, bool glow)
    {
        int cellCount = GridWidth * GridHeight;

        TileEffect.View = ViewMatrix;

        Device.BlendState = glow ? BlendState.AlphaBlend : BlendState.Opaque;
        foreach (EffectPass pass in TileEffect.CurrentTechnique.Passes)
        {
            pass.Apply();
            if (glow)
            {
                Device.DrawUserIndexedPrimitives(PrimitiveType.TriangleList, GlowData, 0, GridWidth * GridHeight * 4, TileIndices, 0, cellCount * 2);
            }
            else
            {
                Device.DrawUserIndexedPrimitives(PrimitiveType.TriangleList, TileData, 0, GridWidth * GridHeight * 4, TileIndices, 0, cellCount * 2);
            }
        }
    }

    /// <summary>
    /// Draws the placement quad every pass, with alpha TimeSince / 0.5 rising from the last
    /// placement. Tile texture coordinates are refreshed once the last placement is more than 0.25
    /// seconds old.
    /// </summary>
    private void DrawCreation(GameTime time, bool glow)
    {
        float TimeSince = (float)time.TotalGameTime.TotalSeconds - LastCreationTime;
        WorldViewProjection = CreationWorldMatrix * ViewMatrix * ProjMatrix;
        ShapeShiftEffect.Parameters["WorldViewProjection"].SetValue(WorldViewProjection);
        ShapeShiftEffect.Parameters["Alpha"].SetValue(TimeSince / CreationDuration);
        ShapeShiftEffect.CurrentTechnique.Passes[0].Apply();
        Device.DrawUserIndexedPrimitives(PrimitiveType.TriangleList, CreationData, 0, 4, CreationIndices, 0, 2);

        // Delaying the refresh makes the tiles change partway through the placement effect instead
        // of at the moment of placement.
        if (VertexBufferOutdated && TimeSince > TileUpdateDelay)
        {
            UpdateVertexBuffer(ref TileData, false);
            UpdateVertexBuffer(ref GlowData, true);
            VertexBufferOutdated = false;
        }
    }

    /// <summary>
    /// Draws a node model for every dim or lit cell that is not part of a core, a super node model
    /// for every super node cell, then one core model per core. In the glow pass, node shading is
    /// zeroed and DrawModel draws only meshes named Core.
    /// </summary>
    private void DrawNodes(GameTime time, bool glow)
    {
        MakeNodesPulse(time, glow);
        if (glow)
        {
            NodeEffect.DiffuseColor = Vector3.Zero;
            NodeEffect.SpecularColor = Vector3.Zero;
        }
        else
        {
            NodeEffect.DiffuseColor = Vector3.One * Diffuse;
            NodeEffect.SpecularColor = Vector3.One * Specular;
        }

        Device.DepthStencilState = DepthStencilState.Default;
        NodeWorldMatrix = Matrix.Identity;
        Vector3 coreColor = Vector3.Zero;

        for (int i = 0; i < GridHeight; ++i)
        {
            for (int j = 0; j < GridWidth; ++j)
            {
                if (Logic.Grid[j, i] == Connexus.Logic.EGridState.NODE_DIM ||
                    Logic.Grid[j, i] == Connexus.Logic.EGridState.NODE_LIT)
                {
                    /* Make sure this isn't a core */
                    bool bIsCore = false;
                    // A cell belongs to a core when it is the core center or one of its four
                    // direct neighbours. For example, with a center at (5, 4), cells (5, 3) and
                    // (4, 4) are skipped while (4, 3) is drawn.
                    for (int Core = 0; Core < Logic.CoreCount; Core++)
                    {
                        int XDist = Math.Abs(j - Logic.CoreCenterX[Core]);
                        int YDist = Math.Abs(i - Logic.CoreCenterY[Core]);
                        if ((XDist == 0 && YDist < 2) ||
                            (XDist < 2 && YDist == 0))
                        {
                            bIsCore = true;
                            break;
                        }
                    }

                    if (!bIsCore)
                    {
                        // Dim nodes get a 0.3 gray core, or black when glowing. Lit nodes powered
                        // for the current turn get white, or the current player's glow color when
                        // glowing. Other lit nodes get 0.5 gray.
                        if (Logic.Grid[j, i] == Connexus.Logic.EGridState.NODE_DIM)
                        {
                            if (glow)
                            {
                                coreColor = Vector3.Zero;
                            }
                            else
                            {
                                coreColor = Vector3.One * .3f;
                            }
                        }
                        else if (Utilities.IsPowered(Logic, j, i, Logic.CurrentTurn))
                        {
                            if (!glow)
                            {
                                coreColor = Vector3.One;
                            }
                            else
                            {
                                Utilities.ColorToVec3(Palette[Logic.CurrentTurn + Logic.PowerOffset], ref coreColor);
                            }
                        }
                        else
                        {
                            coreColor = Vector3.One * .5f;
                        }

                        Device.BlendState = BlendState.Opaque;
                        DrawModel(NodeModel, NodeTransforms, j, -i, glow, coreColor);
                    }
                }
                else if (Logic.Grid[j, i] == Connexus.Logic.EGridState.SUPER_NODE)
                {
                    Device.BlendState = BlendState.AlphaBlend;
                    DrawModel(SuperNodeModel, SuperNodeTransforms, j, -i, glow, coreColor);
                }
            }
        }

        // Every core is colored white, or with the current player's glow color in the glow pass.
        if (glow)
        {
            Utilities.ColorToVec3(Palette[Logic.CurrentTurn + Logic.PowerOffset], ref coreColor);
        }
        else
        {
            coreColor = Vector3.One;
        }

        for (int i = 0; i < Logic.CoreCount; ++i)
        {
            Device.BlendState = BlendState.Opaque;
            DrawModel(CoreModel, CoreTransforms, Logic.CoreCenterX[i], -Logic.CoreCenterY[i], glow, coreColor);
        }
    }

    /// <summary>
    /// Draws the core model at the origin, then the title image additively. The glow pass tints
    /// both with the blended glow color and sizes the image to the 400 by 300 target.
    /// </summary>
    private void DrawTitle(GameTime time, bool glow)
    {
        if (glow)
        {
            NodeEffect.DiffuseColor = Vector3.Zero;
            NodeEffect.SpecularColor = Vector3.Zero;
        }
        else
        {
            NodeEffect.DiffuseColor = Vector3.One * Diffuse;
            NodeEffect.SpecularColor = Vector3.One * Specular;
        }

        Device.DepthStencilState = DepthStencilState.Default;
        Device.BlendState = BlendState.Opaque;

        Color DrawColor = Color.White;
        if (glow)
        {
            DrawColor = CurrentColor;
        }
        DrawModel(CoreModel, CoreTransforms, 0, 0, glow, DrawColor.ToVector3());

        // Point filtering keeps the title texture sharp.
        Sprites.Begin(SpriteSortMode.Deferred, BlendState.Additive, SamplerState.PointClamp, null, null);

        int Width, Height;
        if (glow)
        {
            Width = TargetWidth;
            Height = TargetHeight;
        }
        else
        {
            Width = (int)ViewportSize.X;
            Height = (int)ViewportSize.Y;
        }

        DestRect.X = (int)(TitleLeft * Width);
        DestRect.Y = (int)(TitleTop * Height);
        DestRect.Width = (int)((TitleRight - TitleLeft) * Width);
        DestRect.Height = (int)((TitleBottom - TitleTop) * Height);

        Sprites.Draw(TitleTex, DestRect, DrawColor);
        Sprites.End();
    }

    /// <summary>
    /// Places a model at (x, y) and draws its meshes; in the glow pass only meshes whose names
    /// contain Core. Each effect's World is bone transform, then translation, then NodeWorldMatrix.
    /// CoreEffect is shared, so the emissive color set here applies to this draw only until the
    /// next call.
    /// </summary>
    private void DrawModel(Model model, Matrix[] transforms, float x, float y, bool glow, Vector3 coreColor)
    {
        Vector3 Position = Vector3.Zero;
        Position.X = x;
        Position.Y = y;

        foreach (ModelMesh Mesh in model.Meshes)
        {
            if (!glow || Mesh.Name.Contains("Core"))
            {
                CoreEffect.EmissiveColor = coreColor;
                foreach (BasicEffect Be in Mesh.Effects)
                {
                    Be.View = ViewMatrix;
                    Be.World = transforms[Mesh.ParentBone.Index] * Matrix.CreateTranslation(Position) * NodeWorldMatrix;
                }

                Mesh.Draw();
            }
        }
    }

    /// <summary>
    /// Scans the grid for nodes that became powered for some player or were newly placed dim,
    /// starts an effect for each, then draws and expires all running effects. In game it is called
    /// twice per frame; the first call's grid snapshot means the second finds nothing new, unless
    /// the grid changes between them.
    /// </summary>
    private void DrawNodeCreation(GameTime time, bool glow)
    {
        float CurrentTime = (float)time.TotalGameTime.TotalSeconds;

        /* Check grid for new nodes */
        for (int i = 0; i < Logic.GridWidth; i++)
        {
            for (int j = 0; j < Logic.GridHeight; j++)
            {
                if (Logic.Grid[i, j] == Logic.EGridState.NODE_LIT)
                {
                    // Players run from 1 to NumPlayers, and a separate effect starts for each
                    // player that newly powers the cell.
                    for (int Player = 1; Player <= Logic.NumPlayers; Player++)
                    {
                        if (!Utilities.IsPowered(PreviousPowerGrid, i, j, Player) &&
                            Utilities.IsPowered(Logic, i, j, Player))
                        {
                            NodeCreationData NewNode = new NodeCreationData();
                            NewNode.Position = Vector3.Zero;
                            NewNode.Position.X = i;
                            NewNode.Position.Y = -j;
                            NewNode.CreatedTime = CurrentTime;
                            NewNode.PlayerCreated = Player;

                            NodeCreationList.Add(NewNode);
                        }
                    }
                }
                else if (Logic.Grid[i, j] == Logic.EGridState.NODE_DIM)
                {
                    // Only a dim node that was not one last frame, a node just placed, gets a
                    // creation effect.
                    if (PreviousStateGrid[i, j] != (int)Logic.EGridState.NODE_DIM)
                    {
                        NodeCreationData NewNode = new NodeCreationData();
                        NewNode.Position = Vector3.Zero;
                        NewNode.Position.X = i;
                        NewNode.Position.Y = -j;
                        NewNode.CreatedTime = CurrentTime;
                        NewNode.PlayerCreated = 0;

                        NodeCreationList.Add(NewNode);
                    }
                }
            }
        }
        // The snapshot is taken after the scan so the next scan compares against this frame.
        Utilities.CopyGrid(Logic, ref PreviousPowerGrid, ref PreviousStateGrid);

        /* Update and draw all nodes in the list */
        foreach (NodeCreationData node in NodeCreationList)
        {
            // 0 at creation, 1 after 0.3 seconds; the node is dropped once this passes 1.
            float TimeData = (CurrentTime - node.CreatedTime) / NodeCreationDuration;

            if (TimeData > 1f)
            {
                NodesToRemoveList.Add(node);
            }
            else
            {
                NodeCreationEffect.Parameters["Alpha"].SetValue(TimeData);

                /* Set the primary color */
                if (glow)
                {
                    Vector4 Color = Vector4.One;
                    Color.X = (float)Palette[node.PlayerCreated + Logic.PowerOffset].R / 255;
                    Color.Y = (float)Palette[node.PlayerCreated + Logic.PowerOffset].G / 255;
                    Color.Z = (float)Palette[node.PlayerCreated + Logic.PowerOffset].B / 255;
                    NodeCreationEffect.Parameters["PrimaryColor"].SetValue(Color);
                }
                else
                {
                    NodeCreationEffect.Parameters["PrimaryColor"].SetValue(Vector4.One);
                }

                /* Draw new nodes */
                foreach (ModelMesh mesh in NodeCreationModel.Meshes)
                {
                    // All meshes of the creation model share NodeCreationEffect, so each pass sets
                    // the matrix on that one effect before the mesh draws.
                    foreach (Effect effect in mesh.Effects)
                    {
                        WorldViewProjection = NodeCreationTransforms[mesh.ParentBone.Index] * Matrix.CreateTranslation(node.Position) * ViewMatrix * ProjMatrix;
                        NodeCreationEffect.Parameters["WorldViewProjection"].SetValue(WorldViewProjection);
                    }
                    mesh.Draw();
                }
            }
        }

        /* Remove any nodes that are expired */
        foreach (NodeCreationData node in NodesToRemoveList)
        {
            NodeCreationList.Remove(node);
        }
        NodesToRemoveList.Clear();
    }

    /// <summary>
    /// The normal pass draws the HUD or results, and the in-game menu, player select or main menu,
    /// straight into the bound target. The glow pass turns images off through ImagesEnabled and
    /// draws the same items into menuTarget. It then composes the previously bound target and the
    /// menu into newTarget at 400 by 300.
    /// </summary>
    private void DrawMenus(GameTime time, bool glow, Menu gameMenu, GUIHUD hud, RenderTarget2D menuTarget, RenderTarget2D newTarget)
    {
        DataCollector.Get().SetValue("ImagesEnabled", !glow);
        if (!glow)
        {
            if (MainGame.GameState == MainGame.EGameState.PLAYING ||
            MainGame.GameState == MainGame.EGameState.IN_GAME_MENU ||
            MainGame.GameState == MainGame.EGameState.RESULTS)
            {
                if (MainGame.GameState == MainGame.EGameState.RESULTS)
                {
                    Results.Get().Draw(time);
                }
                else
                {
                    hud.Draw(time);
                }

                if (MainGame.GameState == MainGame.EGameState.IN_GAME_MENU)
                {
                    gameMenu.Draw(time);
                }
            }
            else if (MainGame.GameState == MainGame.EGameState.MAIN_MENU ||
                MainGame.GameState == MainGame.EGameState.PLAYER_SELECT)
            {
                if (MainGame.GameState == MainGame.EGameState.PLAYER_SELECT)
                {
                    PlayerManager.Get().Draw(time);
                }
                else
                {
                    gameMenu.Draw(time);
                }
            }
        }
        else
        {
            // Remembers the target bound on entry, Target1 in the glow passes, so it can be copied
            // into newTarget afterwards.
            RenderTarget2D BackTarget = (RenderTarget2D)Device.GetRenderTargets()[0].RenderTarget;
            Device.SetRenderTarget(menuTarget);
            Device.Clear(ClearOptions.Target, Color.Transparent, 1f, 0);

            if (MainGame.GameState == MainGame.EGameState.PLAYING ||
                MainGame.GameState == MainGame.EGameState.IN_GAME_MENU ||
                MainGame.GameState == MainGame.EGameState.RESULTS)
            {
                if (MainGame.GameState == MainGame.EGameState.RESULTS)
                {
                    Results.Get().Draw(time);
                }
                else
                {
                    hud.Draw(time);
                }

                if (MainGame.GameState == MainGame.EGameState.IN_GAME_MENU)
                {
                    gameMenu.Draw(time);
                }
            }
            else if (MainGame.GameState == MainGame.EGameState.MAIN_MENU ||
                MainGame.GameState == MainGame.EGameState.PLAYER_SELECT)
            {
                if (MainGame.GameState == MainGame.EGameState.PLAYER_SELECT)
                {
                    PlayerManager.Get().Draw(time);
                }
                else
                {
                    gameMenu.Draw(time);
                }
            }

            Device.SetRenderTarget(newTarget);
            Device.Clear(Color.Black);

            MenuFullScreenTexture = menuTarget;

            // Only red, green and blue are written in this batch, so the alpha already cleared into
            // the glow target stays as it is while the scene and menu are copied in.
            Sprites.Begin(SpriteSortMode.Deferred, ColorOnlyBlend);
            Sprites.Draw(BackTarget, TargetRect, Color.White);
            // The menu layer is tinted with the current glow color so it glows in the active
            // player's color.
            Sprites.Draw(MenuFullScreenTexture, TargetRect, CurrentColor);
            Sprites.End();
        }
    }

    /// <summary>
    /// Blends source plus destination times (1 - source alpha), with alpha writes masked off.
    /// </summary>
    static readonly BlendState ColorOnlyBlend = new BlendState
    {
        ColorSourceBlend = Blend.One,
        AlphaSourceBlend = Blend.One,
        ColorDestinationBlend = Blend.InverseSourceAlpha,
        AlphaDestinationBlend = Blend.InverseSourceAlpha,
        ColorWriteChannels = ColorWriteChannels.Red | ColorWriteChannels.Green | ColorWriteChannels.Blue
    };

    /// <summary>
    /// Moves the creation quad to the cursor cell at the cursor's rotation and selects the piece's
    /// height field. VOffset (turn - 1) / 4 gives player 3 a value of 0.5. If the previous
    /// placement's tile refresh is still pending it is applied now, and the flag is set again so
    /// this placement's refresh waits TileUpdateDelay.
    /// </summary>
    public void NotifyPiecePlaced(GameTime time)
    {
        LastCreationTime = (float)time.TotalGameTime.TotalSeconds;
        CreationWorldMatrix = Matrix.CreateRotationZ(MathHelper.PiOver2 * Logic.CursorRotation);
        CreationPos.X = Logic.CursorX;
        CreationPos.Y = -Logic.CursorY;
        CreationPos.Z = 0f;
        CreationWorldMatrix.Translation = CreationPos;
        ShapeShiftEffect.Parameters["VOffset"].SetValue((Logic.CurrentTurn - 1) / 4f);
        ShapeShiftEffect.Parameters["HeightField"].SetValue(CreationTextures[Logic.CursorIndex]);
        if (VertexBufferOutdated)
        {
            UpdateVertexBuffer(ref TileData, false);
            UpdateVertexBuffer(ref GlowData, true);
        }
        VertexBufferOutdated = true;
    }

    public void NotifySuperNodePlaced(GameTime time)
    {
        // LastCreationTime is not changed here, so DrawCreation refreshes the tiles on its next
        // call if the last placement is more than 0.25 seconds old.
        VertexBufferOutdated = true;
    }

    /// <summary>
    /// Starts a glow tint blend from the previous target color to the new player's glow entry,
    /// beginning now.
    /// </summary>
    public void NotifyTurnEnded(GameTime time, int oldTurn, int newTurn)
    {
        OldColor = NewColor;
        NewColor = Utilities.ColorToVec3(Palette[Logic.PowerOffset + newTurn]);
        ColorChangeTime = (float)time.TotalGameTime.TotalSeconds;
    }

    /// <summary>
    /// Same blend as NotifyTurnEnded, aimed at any player's glow entry.
    /// </summary>
    public void ChangeGlowColor(GameTime time, int playerIndex)
    {
        OldColor = NewColor;
        NewColor = Utilities.ColorToVec3(Palette[Logic.PowerOffset + playerIndex]);
        ColorChangeTime = (float)time.TotalGameTime.TotalSeconds;
    }

    /// <summary>
    /// The sample count comes from the shader's weight array. Index 0 is the center, and each later
    /// pair holds mirrored offsets at 1.5, 3.5, 5.5 and so on texels. Offsets are divided by
    /// Target1's size, so 1.5 texels across 400 pixels is 0.00375. Weights are normalized to sum to
    /// 1. Horizontal offsets are set as the default; DrawBlur sets the offsets per pass.
    /// </summary>
    private void ComputeBlurParameters(Effect blurEffect, ref Vector2[] SampleOffsetX, ref Vector2[] SampleOffsetY)
    {
        int samples = blurEffect.Parameters["SampleWeights"].Elements.Count;
        float[] SampleWeights = new float[samples];
        SampleOffsetX = new Vector2[samples];
        SampleOffsetY = new Vector2[samples];

        // Center Texel
        SampleWeights[0] = ComputeGaussian(0);
        SampleOffsetX[0] = new Vector2(0);
        SampleOffsetY[0] = new Vector2(0);
        float TotalWeights = SampleWeights[0];

        // Build horizontally offset data
        for (int i = 0; i < (samples / 2); i++)
        {
            float Weight = ComputeGaussian(i + 1);
            SampleWeights[i * 2 + 1] = Weight;
            SampleWeights[i * 2 + 2] = Weight;
            TotalWeights += (2 * Weight);

            float Offset = i * 2 + 1.5f;
            SampleOffsetX[i * 2 + 1].X = Offset / Target1.Width;
            SampleOffsetX[i * 2 + 1].Y = 0f;
            SampleOffsetY[i * 2 + 1].X = 0f;
            SampleOffsetY[i * 2 + 1].Y = Offset / Target1.Height;

            SampleOffsetX[i * 2 + 2] = -SampleOffsetX[i * 2 + 1];
            SampleOffsetY[i * 2 + 2] = -SampleOffsetY[i * 2 + 1];
        }

        for (int i = 0; i < SampleWeights.Length; ++i)
        {
            SampleWeights[i] /= TotalWeights;
        }

        blurEffect.Parameters["SampleWeights"].SetValue(SampleWeights);
        blurEffect.Parameters["SampleOffsets"].SetValue(SampleOffsetX);
    }

    /// <summary>
    /// The leading factor is the same for every n, so normalization cancels it; the exponential
    /// shapes the curve. With BlurAmount 2, n = 1 gives e^-0.125 ≈ 0.88 of the center weight and n
    /// = 3 gives e^-1.125 ≈ 0.32.
    /// </summary>
    private float ComputeGaussian(float n)
    {
        return (float)(1.0f / Math.Sqrt(2 * Math.PI * BlurAmount) *
                       Math.Exp(-(n * n) / (2 * BlurAmount * BlurAmount)));
    }

    /// <summary>
    /// Maps a fraction in [0, 1) along an outline of Count - 1 segments and offsets the result by
    /// the cursor cell. For example, 0.775 on 13 points gives 9.3, so low is 9, high is 10 and
    /// alpha is 0.3. With round, roundRange 0.015625 becomes 0.1875 of a segment, so an alpha above
    /// 0.8125 snaps to 1 and one below 0.1875 snaps to 0.
    /// </summary>
    private Vector3 GetCursorPosition(int piece, int rotation, float parameter, bool round, float roundRange, bool superNode, int cursorX, int cursorY)
    {
        int Count = PieceVertexCount;
        if (superNode)
            Count = NodeVertexCount;

        int low = (int)(parameter * (Count - 1));
        int high = low + 1;
        float alpha = (parameter - 1.0f / (Count - 1) * low) * (Count - 1);

        if (round)
        {
            if (alpha > 1 - (roundRange * (Count - 1)))
            {
                alpha = 1;
            }
            else if (alpha < roundRange * (Count - 1))
            {
                alpha = 0;
            }
        }

        Vector3 lowVector, highVector;
        if (superNode)
        {
            lowVector = SuperNodeData[low].Position;
            lowVector.X += cursorX;
            lowVector.Y += cursorY;
            highVector = SuperNodeData[high].Position;
            highVector.X += cursorX;
            highVector.Y += cursorY;
        }

        else
        {
            lowVector = PieceData[piece, rotation, low].Position;
            lowVector.X += cursorX;
            lowVector.Y += cursorY;
            highVector = PieceData[piece, rotation, high].Position;
            highVector.X += cursorX;
            highVector.Y += cursorY;
        }
        return (1 - alpha) * lowVector + alpha * highVector;
    }

    /// <summary>
    /// For each entry below HighlightOffset, writes a brighter copy at i + HighlightOffset. Each
    /// channel gains 0.2 plus the player's channel divided by 512, capped at 1. For example, a
    /// player red of 102 gives 0.2 + 0.199 ≈ 0.4, so an entry with red 0.2 becomes 0.6.
    /// </summary>
    public void SetHighlightColor(int player)
    {
        float Brightness = .2f;
        float PlayerR = Palette[player].R;
        float PlayerG = Palette[player].G;
        float PlayerB = Palette[player].B;
        float HighR;
        float HighG;
        float HighB;

        HighR = HighG = HighB = Brightness;
        HighR += (PlayerR / 512);
        HighG += (PlayerG / 512);
        HighB += (PlayerB / 512);

        for (int i = 0; i < Logic.HighlightOffset; i++)
        {
            int CurrentR = Palette[i].R;
            int CurrentG = Palette[i].G;
            int CurrentB = Palette[i].B;

            float NewR = (float)Math.Min(1, CurrentR / 255f + HighR);
            float NewG = (float)Math.Min(1, CurrentG / 255f + HighG);
            float NewB = (float)Math.Min(1, CurrentB / 255f + HighB);

            Utilities.BuildColor(NewR, NewG, NewB, 1f, ref Palette[i + Logic.HighlightOffset]);
        }
    }
}
}
