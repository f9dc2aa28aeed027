// Placeholder: declares the uniforms the terrain scripts set and draws the texture as it is.
shader_type canvas_item;

uniform vec2 visual_size_px;
uniform vec2 lava_size_px;
uniform float lava_left_px;
uniform float seed;
uniform float edge_wobble_px;
uniform float body_sway_px;
uniform float edge_segment_px;
uniform float edge_speed;

void fragment() {
	COLOR = texture(TEXTURE, UV);
}
