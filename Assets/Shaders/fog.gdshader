// Placeholder: declares the uniforms the terrain scripts set and draws the texture as it is.
shader_type canvas_item;

uniform vec2 pos;
uniform vec2 moveDir;
uniform float textureResolution;
uniform float density;
uniform sampler2D noise;
uniform sampler2D noise2;

void fragment() {
	COLOR = texture(TEXTURE, UV);
}
