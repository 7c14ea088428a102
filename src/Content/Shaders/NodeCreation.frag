// A node flash: the texture tinted by PrimaryColor, rising at HighSlope and fading at LowSlope
// as Alpha runs from 0 to 1, never above MaxRange.
uniform vec4 ps_uniforms_vec4[5];
uniform sampler2D ps_s0;
varying vec4 vTexCoord0;

void main()
{
	float t = ps_uniforms_vec4[0].x;
	float flash = clamp(min(t * ps_uniforms_vec4[2].x, (1.0 - t) / ps_uniforms_vec4[3].x), 0.0, ps_uniforms_vec4[1].x);
	gl_FragColor = texture2D(ps_s0, vTexCoord0.xy) * ps_uniforms_vec4[4] * flash;
}
