#!/bin/sh
exec npm "$@"
