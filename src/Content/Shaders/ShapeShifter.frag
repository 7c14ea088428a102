// A placed piece fading in: the piece-shaped height field (its band chosen by VOffset) lit through
// the profile as Alpha / Range runs from 0 to 1; after that it is gone.
uniform vec4 ps_uniforms_vec4[3];
uniform sampler2D ps_s0;
uniform sampler2D ps_s1;
varying vec4 vTexCoord0;

void main()
{
	float t = ps_uniforms_vec4[0].x / ps_uniforms_vec4[1].x;
	float height = texture2D(ps_s0, vec2(vTexCoord0.x, vTexCoord0.y * 0.25 + ps_uniforms_vec4[2].x)).r;
	vec4 profile = texture2D(ps_s1, vec2(clamp(t, 0.0, 1.0), height));
	gl_FragColor = profile * height * t * step(t, 1.0);
}
