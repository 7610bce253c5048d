# The shell functions a recipe's build.sh uses to tell Recomp Cook how the build goes. Each prints
# one of the ## lines that BuildRunner reads.

# recomp_step N TOTAL LABEL: step N of TOTAL starts.
recomp_step() { echo "##step $1/$2 ${*:3}"; }
# recomp_error TEXT: what went wrong, shown to the player.
recomp_error() { echo "##error $*"; }
# recomp_warn TEXT: worth knowing, but the build goes on.
recomp_warn() { echo "##warn $*"; }
# recomp_source COMMIT: the source commit that is built.
recomp_source() { echo "##source $1"; }
# recomp_publish PATH: a finished file or folder, relative to OUT.
recomp_publish() { echo "##published $*"; }
# recomp_done: the build finished.
recomp_done() { echo "##done"; }
