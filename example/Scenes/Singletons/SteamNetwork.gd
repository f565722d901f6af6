extends Node

func _send_actor_action(action, params):
	var packet = {"type": action, "params": params}
	send(packet)

func send(packet):
	print(packet)
