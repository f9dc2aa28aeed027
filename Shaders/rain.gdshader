// Placeholder: declares the uniforms the terrain scripts set and draws the texture as it is.
shader_type canvas_item;

uniform float rain_speed;
uniform float rain_density;
uniform float rain_angle;
uniform float drop_length;
uniform float drop_thickness;
uniform float layer_count;
uniform vec4 rain_color;
uniform vec2 screen_size;

void fragment() {
	COLOR = texture(TEXTURE, UV);
}
