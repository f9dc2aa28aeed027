// Placeholder: declares the uniforms the terrain scripts set and draws the texture as it is.
shader_type canvas_item;

uniform float pixel_size;
uniform float density;
uniform float twinkle_speed;
uniform float white_weight;
uniform float purple_weight;
uniform float arm_length_min;
uniform float arm_length_max;
uniform vec2 cell_size;
uniform vec2 rect_size;
uniform vec2 seed_offset;
uniform vec2 world_offset;
uniform vec4 sparkle_color_a;
uniform vec4 sparkle_color_b;
uniform vec4 sparkle_color_c;

void fragment() {
	COLOR = texture(TEXTURE, UV);
}
