// Placeholder: declares the uniforms the terrain scripts set and draws the texture as it is.
shader_type canvas_item;

uniform sampler2D noise_texture;
uniform float amplitude;
uniform float time_scale;
uniform float noise_scale;
uniform bool pivot_top;

void fragment() {
	COLOR = texture(TEXTURE, UV);
}
