// Placeholder: declares the uniforms the terrain scripts set and draws the texture as it is.
shader_type canvas_item;

uniform vec2 rect_size;
uniform float pixel_size;
uniform float bubble_size_px;
uniform float cell_size_px;
uniform float rise_speed_px;
uniform float drift_amount_px;
uniform float density;
uniform float seed;
uniform bool use_lava_mask;
uniform float lavafall_width;
uniform float mask_edge_softness_px;
uniform vec4 bubble_color;
uniform vec4 highlight_color;

void fragment() {
	COLOR = texture(TEXTURE, UV);
}
