extends KinematicBody

var held_item = {}

func _update_held_item(item):
	held_item = item
	visible = item.size() > 0

func _ready():
	_update_held_item({})
