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
uniform float modulate_cancel;
uniform float light_response;
uniform vec3 canvas_modulate;

void fragment() {
	COLOR = texture(TEXTURE, UV);
}
