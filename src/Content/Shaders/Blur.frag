// Weighted blur of the sprite texture: TAPS weights in the first registers, then TAPS offsets.
uniform vec4 ps_uniforms_vec4[TAPS * 2];
uniform sampler2D ps_s0;
varying vec4 vTexCoord0;

void main()
{
	vec4 sum = vec4(0.0);
	for (int i = 0; i < TAPS; i++)
		sum += texture2D(ps_s0, vTexCoord0.xy + ps_uniforms_vec4[TAPS + i].xy) * ps_uniforms_vec4[i].x;
	gl_FragColor = sum;
}
