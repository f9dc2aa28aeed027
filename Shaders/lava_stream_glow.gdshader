// Placeholder: declares the uniforms the terrain scripts set and draws the texture as it is.
shader_type canvas_item;

uniform vec2 rect_size;
uniform float lava_width_px;
uniform float glow_radius_px;
uniform float core_alpha;
uniform float glow_alpha;
uniform float pulse_speed;
uniform float pulse_amount;
uniform vec4 glow_color;
uniform vec4 hot_color;

void fragment() {
	COLOR = texture(TEXTURE, UV);
}
