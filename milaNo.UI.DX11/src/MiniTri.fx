// D3DViewer's shader: a full-screen triangle that shows the bitmap texture (slot 0) pixel for
// pixel. Each vertex carries its position and, as COLOR, the bitmap's width and height.
Texture2D picture : register(t0);

struct VS_IN
{
    float4 pos : POSITION;
    float4 col : COLOR;
};

struct PS_IN
{
    float4 pos : SV_POSITION;
    float4 col : COLOR;
};

PS_IN VS(VS_IN input)
{
    PS_IN output;
    output.pos = input.pos;
    output.col = input.col;
    return output;
}

float4 PS(PS_IN input) : SV_Target
{
    return picture.Load(int3(input.pos.xy, 0));
}
