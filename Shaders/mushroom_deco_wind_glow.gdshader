// Placeholder: declares the uniforms the terrain scripts set and draws the texture as it is.
shader_type canvas_item;

uniform sampler2D noise_texture;
uniform float amplitude;
uniform float time_scale;
uniform float noise_scale;
uniform bool pivot_top;
uniform vec4 glow_color;
uniform float glow_intensity;
uniform float pulse_speed;
uniform float pulse_amount;
uniform float sparkle_intensity;
uniform float sparkle_speed;
uniform float sparkle_density;
uniform vec4 sparkle_color;

void fragment() {
	COLOR = texture(TEXTURE, UV);
}
