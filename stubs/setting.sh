#!/bin/bash
# Sets an appSettings value in the deployed LorroRo's Web.config: setting.sh KEY VALUE
RUN=${QUANELIX_RUN:-/tmp/quanelix}
sed -E -i "s#<add key=\"$1\"( value=\"[^\"]*\")? />#<add key=\"$1\" value=\"$2\" />#" "$RUN/www/LorroRo/Web.config"
