/*
 * Stand-in for the jQuery textarea expander plugin, which no package registry serves. The chat's
 * own scripts call nothing of it, so it holds nothing.
 */
