// Placeholder: declares the uniforms the terrain scripts set and draws the texture as it is.
shader_type canvas_item;

uniform vec3 canvas_modulate;
uniform bool compensate_modulate;
uniform sampler2D occupancy_tex;
uniform bool use_occupancy_outline;
uniform float occ_tile_size;
uniform float occ_world_offset_x;
uniform vec2 occ_world_size;
uniform bool ignore_mask;
uniform bool edge_outline;
uniform vec3 base_color;
uniform float nebula_intensity;
uniform float nebula_scale;
uniform float star_strength;

void fragment() {
	COLOR = texture(TEXTURE, UV);
}
