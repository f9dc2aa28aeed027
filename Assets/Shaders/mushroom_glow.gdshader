// Placeholder: declares the uniforms the terrain scripts set and draws the texture as it is.
shader_type canvas_item;

uniform vec3 canvas_modulate;
uniform bool compensate_modulate;

void fragment() {
	COLOR = texture(TEXTURE, UV);
}
